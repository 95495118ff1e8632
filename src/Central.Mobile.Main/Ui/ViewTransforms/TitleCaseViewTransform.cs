/*
 * Lower-cases the input, then capitalises the first character and each character that follows a
 * space.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Central.Mobile.Main.Ui.ViewTransforms
{
    class TitleCaseViewTransform : IViewTransform
    {
        public string GetTransformName()
        {
            return "titlecase";
        }
        public object ConvertTo(object input, IWorkflowObject wfObject)
        {
            return ToTitleCase(input.ToString().ToLower());

        }

        public bool EnforceStringReturn()
        {
            return true;
        }

        public static string ToTitleCase(string aString)
        {
            // Seeding -1 makes index + 1 equal 0, so the first character is also capitalised.
            List<int> spaceIndexes = new List<int> { -1 };
            // Records every space position; "big red dog" gives -1, 3 and 7.
            for (int i = aString.IndexOf(' '); i > -1; i = aString.IndexOf(' ', i + 1))
            {
                spaceIndexes.Add(i);
            }

            StringBuilder result = new StringBuilder(aString);

            foreach (int index in spaceIndexes)
            {
                int titleLetterIndex = index + 1;
                // A trailing space has no character after it and is skipped. After consecutive
                // spaces the next character is itself a space, and ToUpper leaves it unchanged.
                if (titleLetterIndex < aString.Length)
                {
                    // Reads from the original string and writes into the builder; both have the
                    // same length, so the indexes line up.
                    result[titleLetterIndex] = char.ToUpper(aString[titleLetterIndex]);
                }
            }
            return result.ToString();
        }
    }
}
