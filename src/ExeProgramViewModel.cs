/*
 * Wraps an ExeProgram for a check-box list and passes its display and launch settings through as
 * read-only values. Setting IsChecked updates the model and rewrites the second ';'-separated
 * field of the bootstrapper variable named by generatedFromWixVariable to "checked" or
 * "unchecked".
 */
using IxtaTia.Models;

namespace IxtaTia.ViewModels
{
    public class ExeProgramViewModel : ViewModelBase
    {
        private ExeProgram _program;
        private BootstrapperModel _bootstrapperModel;
        private string _generatedFromWixVariable;

        public bool IsVisibleToUser => _program.IsVisibleToUser;
        public bool RunAsAdministrator => _program.RunAsAdministrator;
        public string CheckBoxText => _program.CheckBoxText;
        public string Path => _program.Path;
        public string ExeParameters => _program.ExeParameters;
        public string AutomationId => _program.AutomationId;

        public bool IsChecked
        {
            get => _program.IsChecked;
            set
            {
                _program.IsChecked = value;
                SetCheckValueToWixVariable(value);
            }
        }

        private void SetCheckValueToWixVariable(bool isChecked)
        {
            if (isChecked)
            {
                SetCheckValue("checked");
            }
            else
            {
                SetCheckValue("unchecked");
            }
        }

        /// <summary>
        /// Example: "a;unchecked;b" becomes "a;checked;b". An empty value is left untouched, while
        /// a value without ';' has no field at index 1 and throws IndexOutOfRangeException.
        /// </summary>
        private void SetCheckValue(string option)
        {
            IBootstrapperVariable variable = _bootstrapperModel.VariablesStore.Get(_generatedFromWixVariable);

            if (!string.IsNullOrEmpty(variable.Value))
            {
                string[] programSplitted = variable.Value.Split(';');
                programSplitted[1] = option;
                variable.Value = string.Join(";", programSplitted);

                _bootstrapperModel.VariablesStore.Set(variable);
            }
        }

        /// <summary>
        /// The variable name is stored as given and looked up again on every IsChecked change.
        /// </summary>
        public ExeProgramViewModel(ExeProgram program, BootstrapperModel bootstrapperModel, string generatedFromWixVariable)
        {
            _program = program;
            _bootstrapperModel = bootstrapperModel;
            _generatedFromWixVariable = generatedFromWixVariable;
        }
    }
}
