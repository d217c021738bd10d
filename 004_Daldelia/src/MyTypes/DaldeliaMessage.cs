/*
 * Plain data record for a message: an integer id, subject, body and date, with no logic.
 */
using System;

namespace Daldelia.MyTypes
{
    public class DaldeliaMessage
    {
        public int Id { get; set; }
        public String Subject { get; set; }
        public String Body { get; set; }
        public DateTime Date { get; set; }
    }
}
