/*
 * Feeds subtitle text through an in-memory UTF-8 reader into the reader that BaseSubtitle.Create
 * picks for a SubtitleType. It checks times and line splits for SubRip, MicroDVD and SubViewer 2,
 * then writes parsed dialogs out as SAMI. Create gives null for Ass.
 */
using System;
using System.IO;
using System.Text;
using Daldelia.Lib.Subtitle;
using Daldelia.Lib.Types;
using Xunit;

namespace Daldelia.Tests.Lib
{
    public class SubtitleFormatTests
    {
        /// <summary>
        /// The tests pass fps 0 for the time-based formats; for MicroDVD it is what turns frame
        /// numbers into times.
        /// </summary>
        private static SubtitleDialog[] Read(SubtitleType type, string text, double fps)
        {
            using (var reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text))))
                return BaseSubtitle.Create(type).Read(reader, fps);
        }

        [Fact]
        public void SubRip_ReadsCuesUpToTheLastWithoutBlankLine()
        {
            // The last cue has no blank line after it and is still read.
            var dialogs = Read(SubtitleType.Srt, "1\n00:00:01,500 --> 00:00:03,000\nHello\nthere\n\n2\n01:02:03,004 --> 01:02:05,000\nBye", 0);

            Assert.Equal(2, dialogs.Length);
            Assert.Equal(new[] { "Hello", "there" }, dialogs[0].Lines);
            Assert.Equal(TimeSpan.FromMilliseconds(1500), dialogs[0].Start);
            // 01:02:03,004 is 1 h 2 min 3 s 4 ms; the first argument of this TimeSpan is zero
            // days.
            Assert.Equal(new TimeSpan(0, 1, 2, 3, 4), dialogs[1].Start);
            Assert.Equal(new[] { "Bye" }, dialogs[1].Lines);
        }

        [Fact]
        public void MicroDVD_TurnsFramesIntoTimesAndKeepsZeroWithoutFps()
        {
            const string text = "{250}{300}First|line\n{500}{550}Second";

            var dialogs = Read(SubtitleType.Sub, text, 25);
            // At 25 fps, frame 250 is 250 / 25 = 10 s and frame 300 is 12 s; '|' splits the text
            // into lines.
            Assert.Equal(TimeSpan.FromSeconds(10), dialogs[0].Start);
            Assert.Equal(TimeSpan.FromSeconds(12), dialogs[0].End);
            Assert.Equal(new[] { "First", "line" }, dialogs[0].Lines);

            // With fps 0 the frames give no time, so starts stay at zero, yet both dialogs are
            // still read.
            dialogs = Read(SubtitleType.Sub, text, 0);
            Assert.Equal(2, dialogs.Length);
            Assert.Equal(TimeSpan.Zero, dialogs[1].Start);
            Assert.Equal(new[] { "Second" }, dialogs[1].Lines);

            // An empty frame field leaves that time at zero instead of failing the whole read.
            dialogs = Read(SubtitleType.Sub, "{}{300}Third", 25);
            Assert.Equal(TimeSpan.Zero, dialogs[0].Start);
            Assert.Equal(TimeSpan.FromSeconds(12), dialogs[0].End);
        }

        [Fact]
        public void SubViewer2_SkipsHeaderAndSplitsLinesOnBr()
        {
            // The block from [INFORMATION] to [END INFORMATION] is skipped. 00:00:01.50 reads as
            // 1500 ms, so the digits after the dot are hundredths of a second.
            var dialogs = Read(SubtitleType.SubViewer2, "[INFORMATION]\n[TITLE]x\n[END INFORMATION]\n00:00:01.50,00:00:02.00\nOne[br]Two\n\n00:01:00.00,00:01:02.00\nThree", 0);

            Assert.Equal(2, dialogs.Length);
            Assert.Equal(new[] { "One", "Two" }, dialogs[0].Lines);
            Assert.Equal(TimeSpan.FromMilliseconds(1500), dialogs[0].Start);
            Assert.Equal(TimeSpan.FromMinutes(1), dialogs[1].Start);
            Assert.Null(BaseSubtitle.Create(SubtitleType.Ass));
        }

        [Fact]
        public void SAMI_WritesSyncsForDialogsWithLines()
        {
            // The second cue has no text lines at all.
            var dialogs = Read(SubtitleType.Srt, "1\n00:00:01,000 --> 00:00:02,000\nA\nB\n\n2\n00:00:03,000 --> 00:00:04,000\n\n", 0);
            var buffer = new MemoryStream();
            using (var writer = new StreamWriter(buffer))
                Assert.True(new FormatSAMI().Write(dialogs, 25, writer));

            var sami = Encoding.UTF8.GetString(buffer.ToArray());
            // Each dialog with lines gets a SYNC at its start in milliseconds, with its lines
            // joined by <br />; the expected text uses the platform's newline.
            Assert.Contains("<SYNC START=1000>\r\n      <P CLASS=SUBTTL>A<br />B".Replace("\r\n", Environment.NewLine), sami);
            // The first dialog's end at 2000 ms gets a SYNC of its own, while the empty dialog at
            // 3000 ms gets none.
            Assert.Contains("<SYNC START=2000>", sami);
            Assert.DoesNotContain("START=3000", sami);
            // Null dialogs and a null writer make Write return false.
            Assert.False(new FormatSAMI().Write(null, 25, null));
        }
    }
}
