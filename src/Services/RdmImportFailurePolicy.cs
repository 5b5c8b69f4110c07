namespace Cynovik.RemoteManager.Services;

/// <summary>
/// The steps of an RDM import, in the order they run.
/// </summary>
public enum RdmImportStage
{
    ChooseFile,
    OpenFile,
    ReadFile,
    OpenPreview,
    RefreshCatalogue,
}

public static class RdmImportFailurePolicy
{
    /// <summary>
    /// A file the importer rejects as data says why in its own words; every other failure gets the
    /// stage's message.
    /// </summary>
    public static string Message(RdmImportStage stage, Exception ex) => stage switch
    {
        RdmImportStage.ChooseFile => "The file picker could not be opened.",
        RdmImportStage.OpenFile => "The selected file could not be opened. Check that it is accessible and try again.",
        RdmImportStage.ReadFile when ex is InvalidDataException => ex.Message,
        RdmImportStage.ReadFile => "The selected file could not be read. Check that it is an RDM CSV export and try again.",
        RdmImportStage.OpenPreview => "The import preview could not be shown.",
        RdmImportStage.RefreshCatalogue => "The import has finished, but the connection list could not be refreshed. Select Refresh to load it.",
        _ => "The import could not be completed.",
    };

    /// <summary>
    /// Writes the stage and the exception's type and stack, never its message, which may quote the
    /// file. Returns the log's path, or null when it could not be written.
    /// </summary>
    public static string? SaveDiagnostic(string reference, RdmImportStage stage, Exception ex)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cynovik", "RemoteManager", "diagnostics");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"rdm-import-{reference}.log");
            var lines = new List<string> { $"Reference: {reference}", $"Time (UTC): {DateTime.UtcNow:O}", $"Stage: {stage}" };
            for (Exception? current = ex; current is not null; current = current.InnerException)
                lines.Add($"{current.GetType().FullName}{Environment.NewLine}{current.StackTrace}");
            File.WriteAllLines(path, lines);
            return path;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
