using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;

namespace Daldelia.Plugins.Admin.SC
{
    [GeneratedCode("System.Web.Services", "2.0.50727.1434")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    public class GetSubtitleDataCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal GetSubtitleDataCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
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

        public DataSet ds
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (DataSet)results[1];
            }
        }
    }
}
