/*
 * Defines a subtitle editor contract: content is loaded from a stream with an optional frame rate
 * and read back as a string, and export and preview requests are raised as events.
 */
using System.Drawing;
using System.IO;

namespace SubtitleEdit.Interface
{
  public interface ISubtitleEdit
  {
    string Id { get; }
    string FileName { get; }
    bool IsFormClosed { get; }
    float FPS { get; }
    event System.EventHandler SubtitleExport;
    event Delegates.SubtitlePreviewHandler SubtitlePreview;
    void InitExportButton(Image icon, string caption);
    void InitPreviewButton(Image icon, string caption);
    void LoadSubtitle(string id, string title, MemoryStream ms, float? videoFileFPS);
    string GetSubtitle();
    void AcceptChanges();
    void SetUILanguage(string cultureName);
  }
}
