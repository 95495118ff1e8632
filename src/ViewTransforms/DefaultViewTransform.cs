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
            string stringF = input as string;
            if (stringF != null)
            {
                return stringF.Trim();
            }
            return input;
        }
        public bool EnforceStringReturn()
        {
            return false;
        }
    }
}
