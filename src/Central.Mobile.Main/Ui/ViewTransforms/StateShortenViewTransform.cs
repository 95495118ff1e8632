/*
 * Keeps the text after the last " \ " separator, so "Jobs \ Open" gives "Open". Text without the
 * separator is returned whole.
 */
using System;
using System.Linq;

namespace Central.Mobile.Main.Ui.ViewTransforms
{
    class StateShortenViewTransform : IViewTransform
    {
        public string GetTransformName()
        {
            return "stateshorten";
        }
        /// <summary>
        /// The separator includes the spaces on both sides, so "a\b" is not split.
        /// </summary>
        private static readonly string[] SplitStrings = new string[] { " \\ " };
        public object ConvertTo(object input, IWorkflowObject wfObject)
        {
            return input.ToString().Split(SplitStrings, StringSplitOptions.None).Last();
        }
        public bool EnforceStringReturn()
        {
            return true;
        }
    }
}
