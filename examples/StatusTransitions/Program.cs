// Short example of Daldelia.Common (002): the subtitle statuses and the ones each may move to next.
using System;
using Daldelia.Common.Types;
using Daldelia.Common.Utility;

namespace StatusTransitions
{
    class Program
    {
        const string Usage = "usage: StatusTransitions [<status>]\n" +
                             "  <status>: a SubtitleStatus name (Authorised) or number (32); without one, every status in order";

        static int Main(string[] args)
        {
            if (args.Length > 1)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            if (args.Length == 0)
            {
                foreach (SubtitleStatus each in SubtitleStatusUtil.GetSubtitleStatuses())
                    Console.WriteLine("{0,3} {1}", (byte)each, each);
                return 0;
            }

            // A number is taken as it is, also one outside the enum; a name must be one of the enum's.
            SubtitleStatus status;
            byte number;
            if (byte.TryParse(args[0], out number))
                status = SubtitleStatusUtil.GetSubtitleStatus(number);
            else if (!Enum.TryParse(args[0], true, out status) || !Enum.IsDefined(typeof(SubtitleStatus), status))
            {
                Console.Error.WriteLine("unknown status: {0}", args[0]);
                Console.Error.WriteLine(Usage);
                return 2;
            }

            Console.WriteLine("{0} ({1}) -> {{{2}}}", status, (byte)status, string.Join(", ", SubtitleStatusValidator.GetNext(status)));
            return 0;
        }
    }
}
