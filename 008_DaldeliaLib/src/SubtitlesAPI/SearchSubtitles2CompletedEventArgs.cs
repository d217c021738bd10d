using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Web.Services;

namespace Daldelia.Lib.SubtitlesAPI
{
    [GeneratedCode("System.Web.Services", "2.0.50727.1434")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    public class SearchSubtitles2CompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal SearchSubtitles2CompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public bool Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (bool)results[0];
            }
        }

        public Subtitle[] subtitles
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (Subtitle[])results[1];
            }
        }

        public Release[] releases
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (Release[])results[2];
            }
        }

        public SubtitleActions[] actions
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (SubtitleActions[])results[3];
            }
        }

        public bool isLimited
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (bool)results[4];
            }
        }

        public string error
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (string)results[5];
            }
        }
    }
}
