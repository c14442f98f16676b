// Stand-in for the maker's licensing library, which this program does not hold: the licence
// message server is a named pipe that answers "ack" to "ping".
using System;
using System.IO;
using System.IO.Pipes;
using Calbevex.BELVIZA.API.Entities;

namespace Calbevex.BELVIZA.Licensing
{
  public static class LicenseMessageServer
  {
    /// <summary>
    /// Serves the pipe named after the application type, one request a connection, until the
    /// process ends.
    /// </summary>
    public static void StartLicenseMessageServer(ApplicationType type)
    {
      while (true)
      {
        using (var pipe = new NamedPipeServerStream(type.ToString(), PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances))
        {
          pipe.WaitForConnection();
          var reader = new StreamReader(pipe);
          var writer = new StreamWriter(pipe) { AutoFlush = true };
          string message = reader.ReadLine();
          reader.ReadLine();
          writer.WriteLine(message == "ping" ? "ack" : string.Empty);
        }
      }
    }

    /// <summary>
    /// Sends the message and its data to the pipe and returns the reply, or null when no server
    /// answers within a few seconds.
    /// </summary>
    public static string NamedPipeAction(string pipeName, string message, string data)
    {
      try
      {
        using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
        {
          pipe.Connect(3000);
          var writer = new StreamWriter(pipe) { AutoFlush = true };
          writer.WriteLine(message);
          writer.WriteLine(data);
          return new StreamReader(pipe).ReadLine();
        }
      }
      catch (Exception ex) when (ex is TimeoutException || ex is IOException)
      {
        return null;
      }
    }
  }
}
