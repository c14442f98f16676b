// Stand-in for the capture workflow engine, which this program does not hold: a workflow is the
// file <name>.xml in the folder Workflows beside the program.
using System;
using System.IO;

namespace Calbevex.BELVIZA.Core
{
  public class Server
  {
    public static readonly Server Instance = new Server();

    /// <summary>
    /// The workflow of that name, or null when there is none.
    /// </summary>
    public Workflow GetWorkflow(string name)
    {
      string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Workflows", name + ".xml");
      return File.Exists(path) ? new Workflow(path) : null;
    }
  }
}
