using System;
using System.Collections.Generic;
using System.IO;

namespace Daldelia.Lib.Subtitle
{
  /// <summary>
  /// Class containing one or more subtitle lines, which is
  /// visible during specific time-span.
  /// </summary>
  public class SubtitleDialog
  {
    /// <summary>
    /// Lines are only ever added. The Lines property returns a copy, so callers cannot change this
    /// list.
    /// </summary>
    protected List<string> m_lines;
    /// <summary>
    /// Creates new instance and initializes it.
    /// </summary>
    public SubtitleDialog()
    {
      m_lines = new List<string>();
    }
    
    /// <summary>
    /// Adds line to subtitle.
    /// </summary>
    /// <param name="line">Line of subtitle.</param>
    public void AddLine(string line)
    {
      m_lines.Add(line);
    }

    /// <summary>
    /// Gets lines of subtitle.
    /// </summary>
    public string[] Lines
    {
      get
      {
        // A new array is built on every call, so cache the result in loops.
        return m_lines.ToArray();
      }
    }

    /// <summary>
    /// Gets or sets beginning of visible time-span.
    /// </summary>
    public TimeSpan Start
    {
      get;
      // Times can only be set from inside this assembly, by the format parsers.
      internal set;
    }

    /// <summary>
    /// Gets or sets end of visible time-span.
    /// </summary>
    public TimeSpan End
    {
      get;
      internal set;
    }
  }

  /// <summary>
  /// An interface to read subtitle from stream.
  /// </summary>
  public interface ISubtitleReader
  {
    /// <summary>
    /// Reads subtitle dialogs from stream in specific format.
    /// </summary>
    /// <param name="stream">Stream (reader).</param>
    /// <param name="fps">The number of frames per second.</param>
    /// <returns>Dialogs read from stream.</returns>
    SubtitleDialog[] Read(StreamReader stream, double fps);
  }

  /// <summary>
  /// An interface to write subtitle to stream.
  /// </summary>
  internal interface ISubtitleWriter
  {
    /// <summary>
    /// Writes subtitle dialogs to stream in specific format.
    /// </summary>
    /// <param name="dialogs">Dialogs to be written.</param>
    /// <param name="stream">Stream (writer).</param>
    /// <returns>True if subtitle was written to stream, otherwise false.</returns>
    bool Write(SubtitleDialog[] dialogs, double fps, StreamWriter stream);
  }
}
