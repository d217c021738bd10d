/*
 * Holds one subtitle cue: text lines kept in the order they were added, plus start and end times
 * that only this assembly can set.
 */
using System;
using System.Collections.Generic;

namespace Daldelia.Lib.Subtitle
{
    public class SubtitleDialog
    {
        public SubtitleDialog()
        {
            m_lines = new List<string>();
        }

        public void AddLine(string line)
        {
            m_lines.Add(line);
        }

        public string[] Lines
        {
            // Returns a copy, so callers cannot change the stored lines.
            get { return m_lines.ToArray(); }
        }

        public TimeSpan Start { get; internal set; }
        public TimeSpan End { get; internal set; }

        protected List<String> m_lines;
    }

}
