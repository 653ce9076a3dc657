/*
 * Message-only exception adding no properties beyond those of System.Exception.
 */
using System;

namespace CloudInteractionManager.BackBlaze.Exceptions
{
    public class BackBlazeNotEnoughMemory : Exception
    {

        public BackBlazeNotEnoughMemory(string errorMessage) : base(errorMessage)
        {
        }

    }
}
