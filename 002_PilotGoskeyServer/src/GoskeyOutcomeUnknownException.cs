/*
 * Thrown when a push to EPGU may or may not have created an order, so the caller cannot treat it
 * as a plain failure.
 */
using System;



namespace PilotGoskeyServer
{

    public sealed class GoskeyOutcomeUnknownException : Exception
    {

        public GoskeyOutcomeUnknownException(string message)

            : base(message)

        {

        }



        public GoskeyOutcomeUnknownException(string message, Exception innerException)

            : base(message, innerException)

        {

        }

    }

}
