/*
 * Extends an inner tool gateway with tools that run on this desktop: a capability report, a
 * manual-work checklist echo, DOCX and XLSX generation, and headless browser screenshots.
 * ExecuteTrackedAsync chooses a tool by name and passes every other name, including
 * operation_status and operation_cancel, to the inner gateway. Each file-producing tool follows
 * the same order. OutputPath validates a workspace-relative target, the content is written to a
 * temporary sibling file, and that file is moved onto the target without overwriting.
 * ArtifactAsync then hashes the result, and a finally block removes any leftover temporary file.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Playwright;
using BraneRen.Milanor.Contracts;
using Bold = DocumentFormat.OpenXml.Wordprocessing.Bold;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using RunProperties = DocumentFormat.OpenXml.Wordprocessing.RunProperties;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace BraneRen.Milanor.Agent;

/// <summary>共工 Windows 设备内置的本地执行能力。写入类能力只接受授权工作区内的路径。</summary>
public sealed class LocalCapabilityGateway : IBusinessToolGateway
{
    /// <summary>
    /// Receives receipt reads and every tool call that the switch in ExecuteTrackedAsync does not
    /// handle itself.
    /// </summary>
    private readonly IBusinessToolGateway _inner;
    private readonly string _workspaceRoot;

    public LocalCapabilityGateway(IBusinessToolGateway inner, string workspaceRoot)
    {
        _inner = inner;
        // The root is normalized once so that the prefix test in OutputPath and the stop test in
        // EnsureNoReparsePoints compare like with like against GetFullPath results.
        _workspaceRoot = Path.GetFullPath(workspaceRoot);
        Directory.CreateDirectory(_workspaceRoot);
        // The root is created first and then checked, so a root that is itself a reparse point
        // makes construction throw.
        EnsureNoReparsePoints(_workspaceRoot);
        // The inner tools come first and the local definitions are appended, producing one fixed
        // list for the lifetime of the gateway.
        Tools = inner.Tools.Concat(LocalTools()).ToArray();
    }

    public IReadOnlyList<BusinessToolDefinition> Tools { get; }
    public string WorkspaceRoot => _workspaceRoot;

    public Task<DesktopOperationReceiptResponse> ReadReceiptAsync(
        DesktopOperationIdentity identity,
        string operationId,
        CancellationToken ct)
        => _inner.ReadReceiptAsync(identity, operationId, ct);

    public Task<JsonElement> ExecuteAsync(string toolName, JsonElement arguments, string operationId, CancellationToken ct)
        => ExecuteTrackedAsync(toolName, arguments, operationId, static (_, _) => Task.CompletedTask, ct);

    public async Task<JsonElement> ExecuteTrackedAsync(
        string toolName,
        JsonElement arguments,
        string operationId,
        Func<DesktopOperationIdentity, CancellationToken, Task> recordIdentity,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        switch (toolName)
        {
            case "local_capabilities":
                // Browser availability is probed on disk at each call, while the other profiles
                // report constant values.
                return JsonSerializer.SerializeToElement(new
                {
                    executionHost = "desktop",
                    workspaceConfigured = true,
                    profiles = new[]
                    {
                        new { name = "workspace_text", available = true, description = "授权工作区内的文本读写" },
                        new { name = "office_documents", available = true, description = "在本机生成 DOCX 文档和 XLSX 工作簿，无需安装 Office" },
                        new { name = "browser_capture", available = FindBrowserExecutable() is not null, description = "独立浏览器上下文读取已确认的网址并保存截图；不使用用户登录资料" },
                        new { name = "physical_execution", available = false, description = "配送、上门、实地操作需要人工执行和真实证据" }
                    },
                    confirmationRequired = new[] { "browser_capture", "create_word_document", "create_excel_workbook" },
                    offlineTaskMode = "awaiting_manual_execution"
                });
            case "prepare_manual_work":
                {
                    // A taskId or assignmentId that is absent or not a string becomes null, while
                    // reason must be a non-empty string.
                    var taskId = Optional(arguments, "taskId");
                    var assignmentId = Optional(arguments, "assignmentId");
                    var executionMode = "human_required";
                    var status = "awaiting_manual_execution";
                    var reason = Required(arguments, "reason");
                    // Clone makes the checklist independent of the caller's JsonDocument, which
                    // may be disposed once this call returns; a missing checklist becomes an empty
                    // array.
                    var checklist = arguments.TryGetProperty("checklist", out var value)
                        ? value.Clone()
                        : JsonSerializer.SerializeToElement(Array.Empty<string>());
                    return JsonSerializer.SerializeToElement(new
                    {
                        taskId,
                        assignmentId,
                        executionMode,
                        status,
                        reason,
                        checklist,
                        message = "已整理人工执行事项。尚未执行线下工作，尚未提交交付或完成验收；请由实际执行者完成并提供真实材料。"
                    });
                }
            case "create_word_document":
                return await CreateWordAsync(arguments, ct);
            case "create_excel_workbook":
                return await CreateExcelAsync(arguments, ct);
            case "browser_capture":
                return await CaptureBrowserAsync(arguments, ct);
            default:
                return await _inner.ExecuteTrackedAsync(toolName, arguments, operationId, recordIdentity, ct);
        }
    }

    private async Task<JsonElement> CreateWordAsync(JsonElement args, CancellationToken ct)
    {
        var path=OutputPath(Required(args,"path"),".docx");
        var title=Required(args,"title");
        // A null entry becomes an empty paragraph, and a missing paragraphs property throws from
        // GetProperty.
        var paragraphs=args.GetProperty("paragraphs").EnumerateArray().Select(item=>item.GetString()??"").ToArray();
        // The limits are at most 1000 paragraphs and at most one million characters, counting the
        // title plus all paragraphs; for example, 1000 paragraphs of 1000 characters plus any
        // title exceed the character cap.
        if(paragraphs.Length>1000||title.Length+paragraphs.Sum(item=>item.Length)>1_000_000)
            throw new ArgumentException("文档内容超过本地生成上限。");
        // The temporary file sits beside the target, so the final move stays in the same directory
        // and no half-written document ever appears at the target path.
        var temporary=TemporaryPath(path);
        try{
            using(var document=WordprocessingDocument.Create(temporary,WordprocessingDocumentType.Document))
            {
                var main=document.AddMainDocumentPart();
                // The title becomes the first paragraph, as a single bold run.
                var body=new Body(new Paragraph(new Run(new RunProperties(new Bold()),new Text(title))));
                foreach(var text in paragraphs)
                {
                    ct.ThrowIfCancellationRequested();
                    // Preserve keeps leading and trailing spaces that Word would otherwise
                    // collapse.
                    body.Append(new Paragraph(new Run(new Text(text){Space=SpaceProcessingModeValues.Preserve})));
                }
                main.Document=new Document(body);
                main.Document.Save();
            }
            // This is checked after the package is disposed and flushed, so a cancellation here
            // leaves nothing at the target and the finally block removes the temporary file.
            ct.ThrowIfCancellationRequested();
            // With overwrite false, a file that appeared at the target after OutputPath's
            // existence check makes the move throw rather than replace it.
            File.Move(temporary,path,false);
            return await ArtifactAsync(path,"application/vnd.openxmlformats-officedocument.wordprocessingml.document",new{title,paragraphCount=paragraphs.Length},ct);
        }
        finally{DeleteTemporary(temporary);}
    }

    private async Task<JsonElement> CreateExcelAsync(JsonElement args, CancellationToken ct)
    {
        var path=OutputPath(Required(args,"path"),".xlsx");
        // Each row is an array of cells, and a null cell becomes an empty string.
        var rows=args.GetProperty("rows").EnumerateArray().Select(row=>row.EnumerateArray().Select(cell=>cell.GetString()??"").ToArray()).ToArray();
        // The limits are at most 2000 rows, at most 50 cells per row, and at most one million
        // characters across all cells.
        if(rows.Length>2000||rows.Any(row=>row.Length>50)||rows.Sum(row=>row.Sum(cell=>cell.Length))>1_000_000)
            throw new ArgumentException("表格内容超过本地生成上限。");
        var temporary=TemporaryPath(path);
        try{
            using(var document=SpreadsheetDocument.Create(temporary,SpreadsheetDocumentType.Workbook))
            {
                var wb=document.AddWorkbookPart();wb.Workbook=new Workbook(new Sheets(new Sheet{Id=wb.GetIdOfPart(wb.AddNewPart<WorksheetPart>()),SheetId=1,Name="Sheet1"}));
                var data=new SheetData();
                for(var r=0;r<rows.Length;r++)
                {
                    ct.ThrowIfCancellationRequested();
                    // RowIndex is 1-based, so rows[0] becomes spreadsheet row 1.
                    var row=new Row{RowIndex=(uint)(r+1)};
                    for(var c=0;c<rows[r].Length;c++)
                    {
                        var value=rows[r][c];
                        // Inline strings store every value as text, so input such as "=SUM(A1:A3)"
                        // stays literal and is never evaluated as a formula.
                        row.Append(new Cell{DataType=CellValues.InlineString,InlineString=new InlineString(new DocumentFormat.OpenXml.Spreadsheet.Text(value){Space=SpaceProcessingModeValues.Preserve})});
                    }
                    data.Append(row);
                }
                wb.WorksheetParts.Single().Worksheet=new Worksheet(data);wb.Workbook.Save();
            }
            ct.ThrowIfCancellationRequested();
            File.Move(temporary,path,false);
            return await ArtifactAsync(path,"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",new{rows=rows.Length},ct);
        }
        finally{DeleteTemporary(temporary);}
    }

    private async Task<JsonElement> CaptureBrowserAsync(JsonElement args, CancellationToken ct)
    {
        if(!Uri.TryCreate(Required(args,"url"),UriKind.Absolute,out var uri)||uri.Scheme is not ("http" or "https")||!string.IsNullOrEmpty(uri.UserInfo))
            throw new ArgumentException("浏览器只接受没有内嵌账号密码的 HTTP 或 HTTPS 网址。");
        var path=OutputPath(Required(args,"path"),".png");
        var browserPath=FindBrowserExecutable()
            ?? throw new LocalAccessException("browser_unavailable","当前设备未找到受支持的 Edge/Chrome/Chromium；此步骤需要安装浏览器或改由人工处理。");
        var temporary=TemporaryPath(path);
        using var playwright=await Playwright.CreateAsync();
        ct.ThrowIfCancellationRequested();
        // A fresh headless instance of the local browser is launched for each capture, with
        // background networking and sync turned off.
        await using var browser=await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
        {
            ExecutablePath=browserPath,
            Headless=true,
            Args=new[]{"--disable-background-networking","--disable-sync","--no-first-run"}
        });
        // Cancellation closes the browser, which makes any pending Playwright call fail; the catch
        // below turns that failure into an OperationCanceledException.
        using var cancellation=ct.Register(()=>_=browser.CloseAsync());
        // The context is new for each capture, so no stored profile is used; downloads are
        // refused, certificate errors are not ignored, and the viewport is fixed at 1280×800.
        await using var context=await browser.NewContextAsync(new BrowserNewContextOptions{AcceptDownloads=false,IgnoreHTTPSErrors=false,ViewportSize=new ViewportSize{Width=1280,Height=800}});
        try
        {
            var page=await context.NewPageAsync();
            // Navigation waits only for DOMContentLoaded, up to 20 seconds; a null response skips
            // the status check below.
            var response=await page.GotoAsync(uri.AbsoluteUri,new PageGotoOptions{WaitUntil=WaitUntilState.DOMContentLoaded,Timeout=20_000});
            ct.ThrowIfCancellationRequested();
            // Any status of 400 or higher yields an error with no artifact, and the finally block
            // removes the temporary file.
            if(response is not null&&response.Status>=400)throw new LocalAccessException("browser_http_error",$"网页返回 HTTP {response.Status}，未形成可交付截图。");
            var title=await page.TitleAsync();
            var text=await page.Locator("body").InnerTextAsync(new LocatorInnerTextOptions{Timeout=5000});
            // FullPage is false, so the PNG contains only the 1280×800 viewport.
            await page.ScreenshotAsync(new PageScreenshotOptions{Path=temporary,Type=ScreenshotType.Png,FullPage=false,Timeout=15_000});
            ct.ThrowIfCancellationRequested();
            File.Move(temporary,path,false);
            // page.Url reflects any redirects, and the body text is cut to its first 16000
            // characters.
            return await ArtifactAsync(path,"image/png",new{title,url=page.Url,text=text.Length>16000?text[..16000]:text},ct);
        }
        catch(PlaywrightException) when(ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ct);
        }
        finally{DeleteTemporary(temporary);}
    }

    private string OutputPath(string relative,string extension)
    {
        // Rooted inputs are refused outright, so only paths relative to the workspace are
        // combined.
        if(Path.IsPathRooted(relative))throw new UnauthorizedAccessException("输出必须使用授权工作区内的相对路径。");
        var path=Path.GetFullPath(Path.Combine(_workspaceRoot,relative));
        // The root is compared with a trailing separator, so a sibling such as "C:\ws2\a.docx"
        // does not match root "C:\ws"; "..\x" segments are already resolved by GetFullPath at this
        // point.
        if(!path.StartsWith(_workspaceRoot.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("输出路径超出授权工作区。");
        // The extension is compared ignoring case, so "report.DOCX" passes for ".docx".
        if(!string.Equals(Path.GetExtension(path),extension,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("输出文件扩展名必须为 "+extension);
        // The check runs before and after CreateDirectory, so links that exist now and directories
        // created just now are both inspected.
        EnsureNoReparsePoints(path);
        if(File.Exists(path))throw new IOException("输出文件已经存在，请审阅已有成果或使用新的文件名。");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        EnsureNoReparsePoints(path);
        return path;
    }

    private void EnsureNoReparsePoints(string path)
    {
        // Walks from the path upward one parent at a time, checking each component that exists. It
        // stops at the root, or once a path is shorter than the root; at a drive root
        // GetDirectoryName gives null, which becomes "" and ends the loop.
        for(var current=path;current.Length>=_workspaceRoot.Length;current=Path.GetDirectoryName(current)??"")
        {
            if((File.Exists(current)||Directory.Exists(current))
                &&File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new UnauthorizedAccessException("输出路径包含重解析链接，请使用工作区内的普通目录。");
            if(string.Equals(current,_workspaceRoot,StringComparison.OrdinalIgnoreCase))break;
        }
    }

    private async Task<JsonElement> ArtifactAsync(string path,string mimeType,object details,CancellationToken ct)
    {
        // The stream is read to its end for the hash, and its Length gives the byte size recorded
        // in the result.
        await using var stream=File.OpenRead(path);
        var hash=Convert.ToHexString(await SHA256.HashDataAsync(stream,ct)).ToLowerInvariant();
        return JsonSerializer.SerializeToElement(new
        {
            executionStatus="artifact_created_locally",
            artifact=new
            {
                relativePath=Path.GetRelativePath(_workspaceRoot,path),
                mimeType,
                sizeBytes=stream.Length,
                sha256=hash
            },
            details,
            message="成果已在授权工作区生成；尚未上传、提交交付或通过验收。"
        });
    }

    private static string TemporaryPath(string path)
        =>path+"."+Guid.NewGuid().ToString("N")+".tmp";

    private static void DeleteTemporary(string path)
    {if(File.Exists(path))File.Delete(path);}

    private static string Required(JsonElement value,string name)
        =>Optional(value,name) is {Length:>0} text?text:throw new ArgumentException("缺少参数："+name);

    private static string? Optional(JsonElement value,string name)
        =>value.TryGetProperty(name,out var property)&&property.ValueKind==JsonValueKind.String?property.GetString():null;

    private static string? FindBrowserExecutable()
    {
        // Windows probes fixed Edge locations, then Chrome; other systems probe fixed /usr/bin
        // names. The first file that exists wins, and null means no browser was found.
        var candidates=OperatingSystem.IsWindows()
            ?new[]
            {
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),"Microsoft","Edge","Application","msedge.exe"),
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Microsoft","Edge","Application","msedge.exe"),
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Microsoft","Edge","Application","msedge.exe"),
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Google","Chrome","Application","chrome.exe")
            }
            :new[]{"/usr/bin/microsoft-edge","/usr/bin/chromium","/usr/bin/chromium-browser","/usr/bin/google-chrome"};
        return candidates.FirstOrDefault(File.Exists);
    }

    private static IReadOnlyList<BusinessToolDefinition> LocalTools()
    {
        // This shared fragment declares a string-typed property in each schema below.
        var text=new{type="string"};
        // Read tools get true for their read flag, and write tools get false, which BusinessTool
        // turns into their last constructor argument; operation_cancel then has
        // RequiresConfirmation cleared through the with-expression.
        return new[]
        {
            BusinessTool("operation_status","查询本连接发起的操作状态与回执。等待共工批准时保留原编号；批准后可再次查询。","tasks.receipt",true,new
            {
                targetOperationId=text
            },"targetOperationId"),
            BusinessTool("operation_cancel","撤回本连接发起且仍在等待审批的操作。已开始执行时只返回当前状态。","tasks.receipt",false,new
            {
                targetOperationId=text
            },"targetOperationId") with {RequiresConfirmation=false},
            BusinessTool("local_capabilities","查询本机可用执行能力，区分真实文件/浏览器/Office执行与必须人工完成的线下工作。","local.read",true,new{},Array.Empty<string>()),
            BusinessTool("prepare_manual_work","为配送、上门等线下工作整理人工执行事项，明确等待人工；不执行工作、不提交交付、不标记完成。","tasks.read",true,new
            {
                taskId=text,assignmentId=text,reason=text,
                checklist=new{type="array",items=text,maxItems=50}
            },"reason"),
            BusinessTool("create_word_document","在授权工作区生成 DOCX 文档。需要本地用户确认；不自动上传或验收。","workspace.write",false,new
            {
                path=text,title=text,paragraphs=new{type="array",items=text,maxItems=1000}
            },"path","title","paragraphs"),
            BusinessTool("create_excel_workbook","在授权工作区生成 XLSX 表格，单元格作为纯文本保存，不执行公式。需要本地用户确认。","workspace.write",false,new
            {
                path=text,sheetName=text,rows=new{type="array",maxItems=2000,items=new{type="array",maxItems=50,items=text}}
            },"path","rows"),
            BusinessTool("browser_capture","经用户确认后用本机独立浏览器读取指定 HTTP(S) 网页并保存 PNG 截图；不读取用户登录浏览器资料，不代表完成线下任务。","browser.capture",false,new
            {
                url=text,path=text
            },"url","path")
        };
    }

    internal static BusinessToolDefinition BusinessTool(string name,string description,string scope,bool read,object properties,params string[] required)
        =>new(name,description,JsonSerializer.SerializeToElement(new{type="object",additionalProperties=false,properties,required}),scope,read,!read);
}
