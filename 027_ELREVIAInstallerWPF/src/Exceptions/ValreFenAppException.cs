namespace ELREVIA.Installer.WPF.Exceptions;

/// <summary>A failure of the window program itself (e.g. its embedded settings are missing).</summary>
public sealed class ValreFenAppException(string message, Exception? innerException = null) : Exception(message, innerException);
