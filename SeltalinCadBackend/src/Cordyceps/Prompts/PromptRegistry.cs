using System;
using System.Collections.Generic;
using System.Linq;

namespace Cordyceps.Prompts;

/// <summary>
/// The prompts of the Cordyceps tools.
/// </summary>
public sealed class PromptRegistry
{
    /// <summary>
    /// Prompt names match case-sensitively.
    /// </summary>
    private readonly Dictionary<string, (string Description, Func<Dictionary<string, string>, string> Render)> _prompts =
        new(StringComparer.Ordinal);

    public static PromptRegistry Instance { get; } = new();

    private PromptRegistry()
    {
    }

    public IEnumerable<object> ListPrompts() =>
        _prompts.Select(pair => new { name = pair.Key, description = pair.Value.Description }).ToList();

    /// <summary>
    /// An unknown or null name gives null. Null arguments reach the renderer as an empty
    /// dictionary.
    /// </summary>
    public PromptContent GetPrompt(string name, Dictionary<string, string> arguments) =>
        name is not null && _prompts.TryGetValue(name, out var prompt)
            ? new PromptContent(prompt.Description, prompt.Render(arguments ?? new Dictionary<string, string>()))
            : null;
}

/// <summary>
/// One rendered prompt.
/// </summary>
public sealed class PromptContent
{
    public PromptContent(string description, string content)
    {
        Description = description;
        Content = content;
    }

    public string Description { get; }
    public string Content { get; }
}
