/*
 * Exception with a full message plus a short one used as a message box caption.
 */
using System;

namespace DallaVel
{
  public class SetupParametersException : Exception
  {
    string ShortMsg;
    public SetupParametersException(string msg, string shMsg) : base(msg) { ShortMsg = shMsg; }
    public string ShortMessage() { return ShortMsg; }
  }
}
