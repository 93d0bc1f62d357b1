namespace QUAVIRA.Content;

/// <summary>A file of the original game that does not hold what its reader expects.</summary>
public sealed class ContentFormatException(string message) : Exception(message);
