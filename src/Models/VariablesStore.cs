using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace IxtaTia.Models
{
    /// <summary>
    /// Reads and writes the bundle's string variables through the engine.
    /// </summary>
    public class VariablesStore
    {
        private readonly Engine _engine;

        public VariablesStore(Engine engine)
        {
            this._engine = engine;
        }

        /// <summary>
        /// The variable as the engine holds it now; its Value is null when the variable is unset.
        /// </summary>
        public IBootstrapperVariable Get(string name)
        {
            string value = this._engine.StringVariables.Contains(name) ? this._engine.StringVariables[name] : null;
            return new BootstrapperVariable(this, name, value);
        }

        public void Set(IBootstrapperVariable variable)
        {
            // Null is written as an empty string, because marshalling a null string throws on Mono.
            this._engine.StringVariables[variable.Name] = variable.Value ?? string.Empty;
        }

        /// <summary>
        /// The variable's value formatted by the engine, so "[ProgramFilesFolder]App" becomes a folder.
        /// </summary>
        public string GetVariableValue(string name)
        {
            return this._engine.FormatString("[" + name + "]");
        }

        private class BootstrapperVariable : IBootstrapperVariable
        {
            private readonly VariablesStore _store;
            private string _value;

            public BootstrapperVariable(VariablesStore store, string name, string value)
            {
                this._store = store;
                this.Name = name;
                this._value = value;
            }

            public string Name { get; }

            public string Value
            {
                get => this._value;
                set
                {
                    this._value = value;
                    this._store.Set(this);
                }
            }
        }
    }
}
