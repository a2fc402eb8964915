/*
 * Operations for editing a variable's initial value. Initialize receives the variable, its type,
 * any existing init value and additional FB_init parameters, the application and calling POU
 * guids, and whether to consider those parameters. The other members report edits and row
 * selection, apply or reset, and return the resulting init value and parameters.
 */
using System.Collections.Generic;
using PELTELOR.ElreVia.LanguageModelUtilities.LanguageModelTreeUtilities;

namespace PELTELOR.ElreVia.AutoDeclare
{
    public interface IInitValueViewListener
    {
        void Initialize(string stVariable, string stType, string stAlreadyExistingInitValue, IEnumerable<IAdditionalFBInitParameter> alreadyExistingAdditionalFBInitParameters, System.Guid gdApplication, System.Guid gdCallingPou, bool bConsiderAdditionalFBInitParametersIfNecessary);
        void InitValueChanged(string stValue);
        void InitValueChanged(EEditorPosition eOfWhichTable, InitValueNode node);
        void RowSelectionChanged(IEnumerable<InitValueNode> rows);
        void RowSelectionChanged(InitValueNode row);
        void Apply();
        void Reset();
        void ReportError(EEditorPosition eEditorPosition, string stError, string stMessageKey);

        string GetInitValue();

        bool AdditionalFBInitParametersExist { get;}

        IEnumerable<IAdditionalFBInitParameter> GetAdditionalFBInitParameters();
    }
}
