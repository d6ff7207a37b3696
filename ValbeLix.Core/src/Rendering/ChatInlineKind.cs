namespace ValbeLix.Core.Rendering;

/// <summary>
/// Kind of an inline chat fragment. Reference is a markdown link <c>[label](url)</c>: the renderer
/// turns a <c>valbelix://</c> one into an in-app chip and a web one into a hyperlink.
/// </summary>
public enum ChatInlineKind { Text, Code, Link, Reference }
