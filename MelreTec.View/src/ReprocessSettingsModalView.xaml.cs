/*
 * Validates the numeric text editors of the reprocess settings dialog. Each editor is identified
 * by its Tag when that is a string, otherwise by its Name. The parsed value is then checked
 * against an inclusive range set for that key. Empty values, non-numeric text, senders that are
 * not TextEdit editors and unknown keys all pass without an error.
 */
namespace MelreTec.View;

using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Editors.Validation;

public partial class ReprocessSettingsModalView : ThemedWindow
{
    public ReprocessSettingsModalView()
    {
        this.InitializeComponent();
    }

    private void TextEdit_Validate(object sender, ValidationEventArgs e)
    {
        if (!(sender is TextEdit textEdit))
        {
            return;
        }

        // allow empty values
        if (e.Value == null)
        {
            return;
        }

        // Parsing uses the current culture, so the decimal separator follows the user's locale.
        if (!double.TryParse(e.Value.ToString(), out var parsed))
        {
            // ignore non-numeric input here - validation only applies to numeric fields
            return;
        }

        // A string Tag takes precedence over Name, so several editors can share one key.
        var key = textEdit.Tag as string ?? textEdit.Name;
        switch (key)
        {
            case "CoeffSecondOrder":
            case "CoeffFirstOrder":
                // Both bounds are allowed: 0 and 1 pass, while 1.01 or -0.1 sets the error.
                if (parsed > 1 || parsed < 0)
                {
                    e.SetError("Value has to be between 0 and 1");
                }

                break;
            case "DeltaViscOverViscOnSet":
                if (parsed > 5 || parsed < 0)
                {
                    e.SetError("Value has to be between 0 and 5");
                }

                break;
            case "DeltaViscOverViscOverride":
                if (parsed > 20 || parsed < 0)
                {
                    e.SetError("Value has to be between 0 and 20");
                }

                break;
            case "RSquaredOverride":
                if (parsed > 1 || parsed < 0)
                {
                    e.SetError("Value has to be between 0 and 1");
                }

                break;
            case "MaxFailPctOverride":
            case "MaxFailPct":
                // Both percentage keys share the 0 to 95 range, so 95 passes and 96 fails.
                if (parsed > 95 || parsed < 0)
                {
                    e.SetError("Value has to be between 0 and 95");
                }

                break;
            case "MovingLRWindowFactor":
                // This range starts at 1 rather than 0, so 0.5 sets the error.
                if (parsed > 100 || parsed < 1)
                {
                    e.SetError("Value has to be between 1 and 100");
                }

                break;
        }
    }
}
