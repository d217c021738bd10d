using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;

namespace Daldelia.Lib.Subtitle
{
  /// <summary>
  /// Subtitle parser for SubViewer 2.0 format.
  /// </summary>
	public class FormatSubViewer2 : BaseSubtitle, ISubtitleReader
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
      string line = null;
      SubtitleDialog dialog = null;
      bool isAfterHeader = false;
      while( (line = stream.ReadLine()) != null )
      { // read each line from stream
        line = line.Trim();

        if( !isAfterHeader )
        { // skip header
          // Only the lines at the start of the file that begin with '[' count as header. Once a
          // non-'[' line is seen, every later '[' line is treated as text.
          if( line.StartsWith( "[" ) )
          { // header line
            continue;
          }
          else
          {
            isAfterHeader = true;
          }
        }
        // ----------------------------------

        if( string.IsNullOrEmpty( line ) )
		{ // empty line => skip this line
          continue;
        }

        // The '.' in the pattern is unescaped and so matches any character. The pattern is not
        // anchored, so a time range inside text also matches.
        if( Regex.IsMatch( line, @"\d{1,2}:\d{1,2}:\d{1,2}.\d{1,2},\d{1,2}:\d{1,2}:\d{1,2}.\d{1,2}" ) )
        { // only TIME is in the line
          // The previous dialog ends when the next timing line starts.
          if( dialog != null )
          { // add dialog
            dialogs.Add( dialog );
          }

          dialog = new SubtitleDialog();

          // The split is at the first ',', which is the one between the start and end times.
          string start = line.Substring( 0, line.IndexOf( "," ) ).Trim();
          dialog.Start = ParseTime( start );

          string end = line.Substring( line.IndexOf( "," ) + 1 ).Trim();
          dialog.End = ParseTime( end );
        }
        else
        { // concat LINE
          // Text that appears before the first timing line gets a dialog with zero times.
          if( dialog == null )
          {
            dialog = new SubtitleDialog();
          }

          // "[br]" marks line breaks. Empty pieces are dropped.
          string[] sLines = line.Split( new string[] { "[br]" }, StringSplitOptions.RemoveEmptyEntries );
          if( sLines != null )
          {
            foreach( string sLine in sLines )
            {
              dialog.AddLine( sLine );
            }
          }
        }
      }
      if( dialog != null )
      { // add last dialog
        dialogs.Add( dialog );
      }

      return dialogs.ToArray();
    }

    private static TimeSpan ParseTime( string time )
    {
      TimeSpan ts = TimeSpan.FromTicks( 0 );
      // The last group here is hundredths, so it is scaled to milliseconds. For example,
      // "00:00:01.50" gives 1.5 s.
      MatchCollection mc = Regex.Matches( time, @"(?<hh>\d*?):(?<mm>\d*?):(?<ss>\d*?).(?<mmm>\d*?)$" );
      if( mc.Count == 1 )
      {
        Match match = mc[0];
        if( match.Groups["hh"].Success )
        {
          ts = ts.Add( TimeSpan.FromHours( int.Parse( match.Groups["hh"].Value ) ) );
        }
        else
        {
          return TimeSpan.Zero;
        }

        if( match.Groups["mm"].Success )
        {
          ts = ts.Add( TimeSpan.FromMinutes( int.Parse( match.Groups["mm"].Value ) ) );
        }
        else
        {
          return TimeSpan.Zero;
        }

        if( match.Groups["ss"].Success )
        {
          ts = ts.Add( TimeSpan.FromSeconds( int.Parse( match.Groups["ss"].Value ) ) );
        }
        else
        {
          return TimeSpan.Zero;
        }

        if( match.Groups["mmm"].Success )
        {
          ts = ts.Add( TimeSpan.FromMilliseconds( int.Parse( match.Groups["mmm"].Value ) * 10 ) );
        }
        else
        {
          return TimeSpan.Zero;
        }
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
