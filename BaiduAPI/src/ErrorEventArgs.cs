/*
 * Event data for a failed request or parse, pairing a message with the exception behind it.
 */
using System;

namespace Baidu.API
{
  public class ErrorEventArgs : EventArgs
  {
    public readonly string ErrorMessage;/// Альтернативное сообщение об ошибке
    public readonly Exception Exception;/// Исключение

    public ErrorEventArgs(string ErrorMessage, Exception Exception)
    {
      this.ErrorMessage = ErrorMessage;
      this.Exception = Exception;
    }
  }
}
