/*
 * Callbacks for an initial-value editor. Visibility, enabled state, errors and table models are
 * set per EEditorPosition, while ShowValue takes only the value text.
 */
namespace PELTELOR.ElreVia.AutoDeclare
{
    public interface IInitValueModelListener
    {
        void SetVisible(EEditorPosition eEditorPosition, bool bVisible);
        void SetEnabled(EEditorPosition eEditorPosition, bool bEnable);
        void ShowErrorMessage(EEditorPosition eEditorPosition, EKindOfError eKindOfError, string stErrorMessage);
        void SetTableModel(EEditorPosition eEditorPosition, InitValueModel tableModel);
        void ShowValue(string stValue);
        void ReportError(EEditorPosition eEditorPosition, string stError, string stMessageKey);
    }
}
