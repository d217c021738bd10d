using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections.Generic;

namespace Daldelia.Lib.Subtitle
{
  /// <summary>
  /// Subtitle parser for SubRip (*.srt) format.
  /// </summary>
  public class FormatSubRip : BaseSubtitle, ISubtitleReader
  {
    #region ISubtitleReader members

    /// <summary>
    /// Reads subtitle dialogs from stream.
    /// </summary>
    /// <param name="stream">Stream (reader).</param>
    /// <param name="fps">The number of frames per second.</param>
    /// <returns>List of subtitle dialogs read from stream.</returns>
    public SubtitleDialog[] Read( StreamReader stream, double fps )
    {
      if( stream == null )
      { // read nothing
        return null;
      }

      List<SubtitleDialog> dialogs = new List<SubtitleDialog>();
      string line;
      SubtitleDialog dialog = null;

      while( (line = stream.ReadLine()) != null )
      { // read each line from stream
        line = line.Trim();

        if( dialog != null )
        {
          // A timing line can come again inside the same block, and then the later times replace
          // the earlier ones.
          if( line.Contains( "-->" ) )
          { // only TIME is in the line 
            string start = line.Substring( 0, line.IndexOf( "-->" ) ).Trim();
            dialog.Start = ParseTime( start );

            string end = line.Substring( line.IndexOf( "-->" ) + 3 ).Trim();
            dialog.End = ParseTime( end );
          }
          else if( line.Length > 0 )
          { // add line
            dialog.AddLine( line );
          }
          else
          { // add dialog
            dialogs.Add( dialog );
            dialog = null;
          }
        }
        else
        { // SubRip format starts with number of the subtitle line
          try
          {
            // Any line that is not an integer, including stray text between blocks, is skipped
            // until the next index number.
            int.Parse( line ); // if failure -> not a number
            dialog = new SubtitleDialog();
          }
          catch
          {
            dialog = null;
          }
        }
      }
      // This handles a file that does not end with a blank line.
      if( dialog != null )
      { // add last dialog
        dialogs.Add( dialog );
      }

      return dialogs.ToArray();
    }

    private static TimeSpan ParseTime( string time )
    {
      TimeSpan ts = TimeSpan.FromTicks( 0 );

      // This expects "hh:mm:ss,mmm" at the end of the string. For example, "00:01:02,500" gives
      // 62.5 s.
      MatchCollection mc = Regex.Matches( time, @"(?<hh>\d*?):(?<mm>\d*?):(?<ss>\d*?),(?<mmm>\d*?)$" );
      if( mc.Count == 1 )
      {
        Match match = mc[0];
        if( match.Groups["hh"].Success )
          ts = ts.Add( TimeSpan.FromHours( int.Parse( match.Groups["hh"].Value ) ) );
        else
          return TimeSpan.Zero;

        if( match.Groups["mm"].Success )
          ts = ts.Add( TimeSpan.FromMinutes( int.Parse( match.Groups["mm"].Value ) ) );
        else
          return TimeSpan.Zero;

        if( match.Groups["ss"].Success )
          ts = ts.Add( TimeSpan.FromSeconds( int.Parse( match.Groups["ss"].Value ) ) );
        else
          return TimeSpan.Zero;

        if( match.Groups["mmm"].Success )
          ts = ts.Add( TimeSpan.FromMilliseconds( int.Parse( match.Groups["mmm"].Value ) ) );
        else
          return TimeSpan.Zero;
      }
      else
      {
        return TimeSpan.Zero;
      }

      return ts;
    }

    #endregion
  }
}
