/*
 * Message-only exception that the validation helper maps to a NoInternetConnection result.
 */
using System;
using System.Net.Http;

namespace CloudInteractionManager.BackBlaze.Exceptions
{
    public class BackBlazeServerConnectionErrorException : Exception
    {

        public BackBlazeServerConnectionErrorException(string errorMessage) : base(errorMessage)
        {
        }

    }
}
