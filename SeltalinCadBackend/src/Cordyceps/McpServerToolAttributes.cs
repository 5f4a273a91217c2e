using System;

namespace Cordyceps;

/// <summary>
/// Marks a class as a container of server tools.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class McpServerToolTypeAttribute : Attribute
{
    /// <summary>
    /// AllowMultiple defaults to false, so a class can carry this marker only once.
    /// </summary>
    public McpServerToolTypeAttribute()
    {
    }
}

/// <summary>
/// Marks a method as a server tool.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class McpServerToolAttribute : Attribute
{
    /// <summary>
    /// Also allowed only once per method, and it takes no arguments.
    /// </summary>
    public McpServerToolAttribute()
    {
    }
}
