/*
 * Supplies the current time, so that timeouts and loss windows can be driven by another clock.
 */
using System;

namespace ELRONEX.Core.Interfaces
{
    public interface IDateTime
    {
        DateTime Now { get; }
    }
}
