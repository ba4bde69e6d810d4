/*
 * Supplies the current date and time behind an interface.
 */
using System;

namespace Telranor.Forms.Format
{
    public interface ISystemClock
    {
        DateTime Now();
    }
}
