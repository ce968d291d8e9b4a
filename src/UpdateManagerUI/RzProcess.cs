using System;
using System.Runtime.Serialization;

namespace Ixtelin.UpdateManagerUI
{
    /// <summary>
    /// A process that the admin sub-process runs, sent over the named pipe and sent back with its exit code
    /// </summary>
    [Serializable]
    public class RzProcess
    {
        public string FileName { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public bool RunElevated { get; set; }
        public int Id { get; set; }
        public int ExitCode { get; set; }

        public override string ToString()
        {
            return string.Format("FileName: [{0}]; Arguments: [{1}]; WorkingDirectory: [{2}]; RunElevated: [{3}]; Id: [{4}]; ExitCode: [{5}]",
                FileName, Arguments, WorkingDirectory, RunElevated, Id, ExitCode);
        }
    }

    /// <summary>
    /// Lets a BinaryFormatter read an RzProcess and no other type from the named pipe
    /// </summary>
    public class RzProcessBinder : SerializationBinder
    {
        public override Type BindToType(string aAssemblyName, string aTypeName)
        {
            if (aTypeName != typeof(RzProcess).FullName)
            {
                throw new SerializationException("Unexpected type: [" + aTypeName + "]");
            }
            return typeof(RzProcess);
        }
    }
}
