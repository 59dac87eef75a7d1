// Stand-in for System.Configuration.Install (the installer classes that an installer host such as installutil
// drives): Mono's build runs neither the nested installers nor the install events. Mono loads this assembly
// in place of its own when it lies beside the host's exe.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace System.Configuration.Install
{
    /// <summary>
    /// Adding nested installers sets their Parent; Install and Uninstall pass each child the
    /// parent's Context and state dictionary, uninstalling them in reverse.
    /// </summary>
    public delegate void InstallEventHandler(object sender, InstallEventArgs e);

    public class InstallEventArgs : EventArgs
    {
        public InstallEventArgs(IDictionary savedState) { SavedState = savedState; }
        public IDictionary SavedState { get; }
    }

    /// <summary>The install's parameters, from command-line words of the form /name=value.</summary>
    public class InstallContext
    {
        public InstallContext() : this(null, new string[0]) { }

        /// <summary>
        /// This stub ignores the log path, which the library's context logs to.
        /// </summary>
        public InstallContext(string logFilePath, string[] commandLine)
        {
            foreach (var word in commandLine)
            {
                var parts = word.TrimStart('/', '-').Split(new[] { '=' }, 2);
                Parameters[parts[0]] = parts.Length > 1 ? parts[1] : "true";
            }
        }

        public StringDictionary Parameters { get; } = new StringDictionary();
    }

    public class InstallerCollection : IEnumerable<Installer>
    {
        private readonly List<Installer> installers = new List<Installer>();
        private readonly Installer parent;

        internal InstallerCollection(Installer parent) { this.parent = parent; }

        public void AddRange(Installer[] value)
        {
            foreach (var installer in value)
            {
                installer.Parent = parent;
                installers.Add(installer);
            }
        }

        public IEnumerator<Installer> GetEnumerator() => installers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Installing raises BeforeInstall, installs each nested installer in its context, then raises AfterInstall; uninstalling the same in reverse.</summary>
    public class Installer : Component
    {
        public Installer() { Installers = new InstallerCollection(this); }

        public InstallContext Context { get; set; }
        public InstallerCollection Installers { get; }
        public Installer Parent { get; internal set; }

        public event InstallEventHandler AfterInstall;
        public event InstallEventHandler BeforeUninstall;

        public virtual void Install(IDictionary stateSaver)
        {
            if (stateSaver == null) throw new ArgumentException("The saved state dictionary is null", nameof(stateSaver));
            foreach (var installer in Installers)
            {
                installer.Context = Context;
                // Children share this dictionary, unlike the library, which nests a dictionary per
                // child.
                installer.Install(stateSaver);
            }
            OnAfterInstall(stateSaver);
        }

        public virtual void Uninstall(IDictionary savedState)
        {
            OnBeforeUninstall(savedState);
            foreach (var installer in new List<Installer>(Installers).AsEnumerable().Reverse())
            {
                installer.Context = Context;
                installer.Uninstall(savedState);
            }
            OnAfterUninstall(savedState);
        }

        protected virtual void OnAfterInstall(IDictionary savedState) => AfterInstall?.Invoke(this, new InstallEventArgs(savedState));
        protected virtual void OnBeforeUninstall(IDictionary savedState) => BeforeUninstall?.Invoke(this, new InstallEventArgs(savedState));
        /// <summary>
        /// Empty, so no AfterUninstall event, unlike the library.
        /// </summary>
        protected virtual void OnAfterUninstall(IDictionary savedState) { }
    }

    public abstract class ComponentInstaller : Installer
    {
        public abstract void CopyFromComponent(IComponent component);
    }
}
