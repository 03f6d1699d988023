namespace AllaZo;

/// <summary>
/// Raw print job steps: open, then pages, then end the document, with Abort as the alternative
/// ending.
/// </summary>
public interface IRawJob : IDisposable
{
    void Open(string printer, string title);
    void StartPage();
    /// <summary>
    /// Returns the number of bytes the spooler accepted.
    /// </summary>
    int Write(byte[] bytes);
    void EndPage();
    void EndDocument();
    void Abort();
}
