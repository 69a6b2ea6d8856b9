// The phone: launches the app and reads one touch a line from standard input (see the README).
using System;

namespace Phone
{
  public static class Program
  {
    public static void Main()
    {
      Touch touch = Touch.Start();
      string line;
      while ((line = Console.ReadLine()) != null && line.Trim() != "quit" && !touch.IsClosed)
        touch.Do(line);
    }
  }
}
