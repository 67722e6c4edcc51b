/*
 * A serializable snapshot of server counters, plus a binder that resolves each type name against
 * the executing assembly.
 */
using System;
using System.Runtime.Serialization;
using System.Reflection;

namespace SelreRex
{
    [Serializable()]
    public class ServerState
    {
        public int port;
        public int nclients;

        public System.DateTime timestamp = DateTime.Now;

        public int fps;
        public int fps_eeg_reconstructed;
        public int fps_eeg_interpolated;

        public ServerState()
        {
        }

    }


    internal class BindChanger : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // assemblyName is ignored; Type.GetType returns null when the type is missing there.
            string exeAssembly = Assembly.GetExecutingAssembly().FullName;
            return Type.GetType(String.Format("{0}, {1}",
                typeName, exeAssembly));
        }
    }

}
