namespace ValbeLix.Core.Rendering;

public enum ChatInlineKind { Text, Code, Link }
