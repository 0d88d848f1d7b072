using System;

namespace BraneRen.Core.Attributes;

/// <summary>
/// 标记类为模块配置类 / Marks a class as a module configuration options class.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ModuleConfigOptionsAttribute : Attribute
{
    /// <summary>
    /// Carries no data; being present on the class is the whole signal.
    /// </summary>
    public ModuleConfigOptionsAttribute() { }
}
