/*
 * The system clock's current local time.
 */
using System;
using ELRONEX.Core.Interfaces;

namespace ELRONEX.Core
{
    public class SystemDateTime : IDateTime
    {
        public DateTime Now
        {
            get { return DateTime.Now; }
        }
    }
}
