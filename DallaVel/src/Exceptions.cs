/*
 * Exceptions raised when a constructor or a scenario check fails.
 */
using System;


namespace DallaVel
{
    class ConstructorException: Exception
    {
        public ConstructorException(string msg) : base(msg) { }
    }

    class IncompatibleScenarioException : Exception
    {
        /// <summary>
        /// Brief text for a heading, next to the full message.
        /// </summary>
        public string ShortMsg;
        public IncompatibleScenarioException(string msg, string shortMsg) : base(msg)
        {
            this.ShortMsg = shortMsg;
        }

    }
}
