/*
 * Passes input through unchanged, except that strings are trimmed; non-string values and null are
 * returned as they are.
 */
using System;

namespace Central.Mobile.Main.Ui.ViewTransforms
{
    class DefaultViewTransform : IViewTransform
    {
        public string GetTransformName()
        {
            return "default";
        }

        public object ConvertTo(object input, IWorkflowObject wfObject)
        {
            string text = input as string;
            if (text != null)
            {
                return text.Trim();
            }
            return input;
        }
        public bool EnforceStringReturn()
        {
            return false;
        }
    }
}
