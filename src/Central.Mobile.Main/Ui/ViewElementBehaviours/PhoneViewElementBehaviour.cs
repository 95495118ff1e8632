/*
 * Turns the bound text into a dialable number. OnVisible starts a background check of the raw
 * text. ShouldClick waits for that check and keeps the digits-only result, and Click hands the
 * kept number to the phone service. OnVisible has to run before ShouldClick, and ShouldClick has
 * to succeed before Click has a number to pass on.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class PhoneViewElementBehaviour : TitleAndTextViewElementBehaviour
    {
        private string _phoneNumber;
        private Task<string> _phoneNumberValidate;

        public override bool HasClick()
        {
            return true;
        }

        /// <summary>
        /// Keeps only the ASCII digits, so "+44 (0) 1234-567" becomes "4401234567"; the plus sign
        /// and all separators are dropped.
        /// </summary>
        public static string RemoveSpecialCharacters(string text)
        {
            var builder = new StringBuilder();

            foreach (var c in text)
            {
                if (c >= '0' && c <= '9')
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }

        public override void OnVisible()
        {
            var rawNumber = GetText();
            _phoneNumberValidate = Task.Run(() =>
            {
                var regex = new Regex(@"^\+?(\d[\d-. ]+)?(\([\d-. ]+\))?[\d-. ]+\d$");
                if (regex.IsMatch(rawNumber))
                {
                    return RemoveSpecialCharacters(rawNumber);
                }

                throw new System.Exception("Invalid phone number");
            });
        }

        /// <summary>
        /// Any exception from the check, including a failed match, is logged and turned into false.
        /// If OnVisible never ran, awaiting the null task throws and also yields false.
        /// </summary>
        public override async Task<bool> ShouldClick()
        {
            try
            {
                _phoneNumber = await _phoneNumberValidate;
                return true;
            }
            catch (System.Exception e)
            {
                Services.Log.Error("LoginViewController", "ERROR:" + e);
                return false;
            }
        }

        public override Task Click()
        {
            BehaviourServices.InvokePhone(_phoneNumber);
            return null;
        }
    }
}
