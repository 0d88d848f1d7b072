/*
 * Two trace diagnostic severities, with Warning as the zero default.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace BraneRen.Core.Evaluation;

public enum BraneRenEpisodeTraceDiagnosticSeverity { Warning, Error }
