// Stand-in for the COM interop of the Windows Script Host Object Model ("WScript.Shell"), which
// the dotnet SDK can't generate. It declares only what winApplication uses and reaches the real
// object by its CLSID, calling its members by name, so on Windows the real object does the work.
// Where there is no COM, creating a WshShell throws.
using System;
using System.Reflection;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Description { get; set; }
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        void Save();
    }

    public class WshShell
    {
        private static readonly Guid WshShellClsid = new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8");
        private readonly object shell = Activator.CreateInstance(Type.GetTypeFromCLSID(WshShellClsid, true));

        /// <summary>
        /// Returns the real shortcut object wrapped as IWshShortcut; nothing is written until Save.
        /// </summary>
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(Call(shell, "CreateShortcut", BindingFlags.InvokeMethod, pathLink));
        }

        internal static object Call(object target, string name, BindingFlags flags, params object[] args)
        {
            return target.GetType().InvokeMember(name, flags, null, target, args);
        }

        private class WshShortcut : IWshShortcut
        {
            private readonly object shortcut;

            public WshShortcut(object shortcut)
            {
                this.shortcut = shortcut;
            }

            public string Description { get => Get("Description"); set => Set("Description", value); }
            public string TargetPath { get => Get("TargetPath"); set => Set("TargetPath", value); }
            public string WorkingDirectory { get => Get("WorkingDirectory"); set => Set("WorkingDirectory", value); }
            public void Save() => Call(shortcut, "Save", BindingFlags.InvokeMethod);

            private string Get(string name) => (string)Call(shortcut, name, BindingFlags.GetProperty);
            private void Set(string name, string value) => Call(shortcut, name, BindingFlags.SetProperty, value);
        }
    }
}
