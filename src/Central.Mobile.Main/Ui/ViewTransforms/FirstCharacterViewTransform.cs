/*
 * Returns the first non-whitespace character of the input, upper-cased, as a char. It returns
 * "N/A" when anything fails, such as empty or whitespace-only input.
 */
using System;

namespace Central.Mobile.Main.Ui.ViewTransforms
{
    class FirstCharacterViewTransform : IViewTransform
    {
        public string GetTransformName()
        {
            return "firstchar";
        }
        public object ConvertTo(object input, IWorkflowObject wfObject)
        {
            try
            {
                // "  bob" gives 'B'. An empty string after Trim makes index 0 throw, which is
                // caught below.
                return input.ToString().Trim().ToUpper()[0];
            }
            catch(Exception)
            {
                return "N/A";
            }
            
        }
        public bool EnforceStringReturn()
        {
            return true;
        }
    }
}
