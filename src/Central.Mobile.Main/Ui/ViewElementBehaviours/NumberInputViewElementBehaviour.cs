/*
 * Backs a numeric survey question whose value is held in a private typed number, either
 * Number<double> or Number<int>, chosen once from the constructor's NumberType. Entered or loaded
 * text is parsed into that number by SetValue and LoadResponse. GetValue and GetResponses read it
 * back as display text or as survey responses. The text of the first loaded response is kept as a
 * baseline for IsAnswerChanged. Save and Load carry only the formatted value text and re-parse it
 * on load.
 */
using System;
using System.Collections.Generic;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.Persistance;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
	public class NumberInputViewElementBehaviour : TitleAndTextViewElementBehaviour, ISurveyQuestionHandler
	{
		/// <summary>
		/// Backing list for LoadedResponses, created on first read and replaced with a fresh empty
		/// list by Reset.
		/// </summary>
		private List<SurveyResponse> _loadedResponses;

	    public string Prefix { get; set; } = string.Empty; 
        public string Postfix { get; set; } = string.Empty;

		public NumberInputViewElementBehaviour(NumberType numberType)
		{
		    NumberType = numberType;
            // NumberType must be set before this call, because InitialiseValue picks the number's
            // concrete type from it.
            InitialiseValue();
		}

	    public NumberType NumberType { get; }
	    public bool IsCurrency { get; set; } = false;
	    public bool AllowNegative { get; set; } = true;
        public List<SurveyResponse> LoadedResponses => _loadedResponses ?? (_loadedResponses = new List<SurveyResponse>());
        public long ResponseDetailId { get; private set; }
        public SurveyQuestion Question { get; private set; }
        public bool IsResponded { get; set; } = false;

        /// <summary>
        /// Always returns exactly one response. Its Text is filled only while IsResponded is true,
        /// and Int is filled only when the number is an integer.
        /// </summary>
        public List<SurveyResponse> GetResponses(int itemRef, string workflowId, long responseDetailId)
        {
            var list = new List<SurveyResponse>();
            var response = new SurveyResponse(responseDetailId, itemRef, workflowId, Question);

            if (IsResponded)
            {
                response.Text = _numberValue.NumberToString();
                if (_numberValue.GetNumberType() == NumberType.Integer)
                {
                    // Safe cast because GetNumberType reports Integer only for a Number<T> whose T
                    // is a whole-number type, and for Integer this class always creates a
                    // Number<int>.
                    response.Int = ((Number<int>)_numberValue).Value;
                }
            }

            list.Add(response);
            return list;
        }

	    /// <summary>
	    /// Ignores responses belonging to another question or survey type. An empty Text marks the
	    /// question as unanswered and leaves the held number as it was.
	    /// </summary>
	    public void LoadResponse(SurveyResponse response)
	    {
	        if (response.QuestionId == Question.Id && response.SurveyTypeId == Question.Section.Type.Id)
	        {
                IsResponded = response.Text != "";
	            if (IsResponded)
	            {
	                _numberValue.NumberFromString(response.Text);
	            }

	            // The flag lives on the shared Question, so only the first load sets the baseline
	            // and later loads cannot move it.
	            if (!Question.ResponseLoaded)
	            {
	                _initialValue = response.Text;
	            }

	            Question.ResponseLoaded = true;

	            if (response.SurveyResponseDetailId > 0)
	            {
	                ResponseDetailId = response.SurveyResponseDetailId;
	            }
	        }
	    }

	    public void FinishedLoading(bool hadResponses)
	    {
	    }

        /// <summary>
        /// Unanswered with no baseline counts as unchanged. Otherwise the baseline is compared with
        /// the number's canonical text, so a baseline "5" and an entry "05" (parsed to 5, printed
        /// "5") count as unchanged.
        /// </summary>
        public bool IsAnswerChanged()
        {
            if (!IsResponded && _initialValue == "")
            {
                return false;
            }

            return _initialValue != _numberValue.NumberToString();
        }

		private INumber _numberValue;
        /// <summary>
        /// Text of the first loaded response; "" means no baseline was loaded.
        /// </summary>
        private string _initialValue = "";

        protected override void PreInitialise()
	    {
	        if (DataSource is SurveyQuestion question)
	        {
	            Question = question;
	            IsRequired = Question.IsRequired;
	        }

            // Runs after Question and IsRequired are set, so any responses it brings in can be
            // matched against Question.
            LoadChecklistQuestionResponse();
		}

		private void InitialiseValue()
		{
			if (NumberType == NumberType.FloatingPoint)
			{
				_numberValue = new Number<double>();
			}

			if (NumberType == NumberType.Integer)
			{
				_numberValue = new Number<int>();
			}
        }

	    /// <summary>
	    /// "" and "-" are treated as in-progress input: the question becomes unanswered but the
	    /// input is accepted. Any other text must parse as the number type; on failure the previous
	    /// number is kept and IsResponded becomes false.
	    /// </summary>
	    public bool SetValue(string value)
	    {
            if (value == "" || value == "-")
            {
                IsResponded = false;
	            return true;
            }

        	IsResponded = _numberValue.NumberFromString(value);

			return IsResponded;
		}

	    /// <summary>
	    /// Pads to two decimals after a ".": "12" becomes "12.00" and "12.5" becomes "12.50", while
	    /// "12.34" and "12.345" are returned as they are.
	    /// </summary>
	    private string CurrencyString(string number)
	    {
		    string currencyString = number;

		    if (!currencyString.Contains("."))
		    {
			    currencyString += ".00";
		    }
		    else if (currencyString.Substring(currencyString.IndexOf('.')+1).Length == 1)
		    {
			    currencyString += "0";
		    }

		    return currencyString;
	    }

	    /// <summary>
	    /// Returns the magnitude and reports the sign separately. For -3 it gives "3" with sign
	    /// false. When negatives are not allowed, sign is forced to true so the value displays as
	    /// positive.
	    /// </summary>
	    public string GetValue(out bool sign)
	    {
	        string num = _numberValue.NumberToStringExcSign(out sign);

	        if (!AllowNegative)
	        {
	            sign = true;
            }

            return !IsCurrency ? num : CurrencyString(num);
	    }

		public string GetValue()
		{
            if (!IsResponded)
            {
                return "";
            }

            // Zero is handled before formatting so it always reads "0" or "0.00", whatever the
            // sign.
            if (_numberValue.IsZero)
            {
                return !IsCurrency ? "0" : "0.00";
            }
            
			// With negatives disallowed and currency on, -2.5 prints as "-2.5", becomes "2.5", and
			// then "2.50".
			string num = AllowNegative ? _numberValue.NumberToString() : _numberValue.NumberToString().Replace("-", "");

			return !IsCurrency ? num : CurrencyString(num);
		}

		/// <summary>
		/// An unanswered question gives "" from GetValue, the parse fails, and 0 is returned.
		/// </summary>
		public double GetDouble()
		{
			double val = 0;

			double.TryParse(GetValue(), out val);
			return val;
		}

        public override bool ShouldShow()
        {
            return true;
        }

        public override void Save(ISaver saver)
        {
            base.Save(saver);
            // Stores the display form, so a currency value of 5 is saved as "5.00". Load passes
            // that text back through SetValue.
            saver.PutString("Text", GetValue());
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);
            SetValue(loader.GetString("Text"));
        }
        public override void Reset()
        {
            base.Reset();
            _initialValue = "";
            IsResponded = false;
            _loadedResponses = new List<SurveyResponse>();
            // Resets the held number to zero rather than clearing it, so IsResponded alone marks
            // the question as unanswered.
            _numberValue.NumberFromString("0");
        }

		#region Nested Type: INumber

		private interface INumber
		{
			bool IsZero { get; }
			string NumberToStringExcSign(out bool sign);
			string NumberToString();
			bool NumberFromString(string inStr);
			NumberType GetNumberType();
		}

		#endregion

		#region Nested Type: Number

		/// <summary>
		/// Wraps a struct numeric T, converting text to and from it with Convert.ChangeType and
		/// ToString.
		/// </summary>
		private class Number<T> : INumber
			where T : struct, IComparable, IFormattable
		{
			#region INumber Members

			public T Value { get; private set; }

			/// <summary>
			/// Converts 0 to T once and caches it, so the comparisons below do not convert again on
			/// every call.
			/// </summary>
			private T ZeroValue
			{
                get
                {
                    if (!_zeroValueSet)
                    {
                        _zeroValue = (T)Convert.ChangeType(0, typeof(T));
                        _zeroValueSet = true;
                    }
                    return _zeroValue;
                }
            }

			/// <summary>
			/// Classifies T once by its exact type and caches the result; other types report
			/// Unknown.
			/// </summary>
			public NumberType GetNumberType()
			{
                if (!_numberTypeSet)
                {
                    if (typeof(T) == typeof(short) ||
                        typeof(T) == typeof(int) ||
                        typeof(T) == typeof(long))
                    {
                        _numberType = NumberType.Integer;
                    }
                    else if (typeof(T) == typeof(float) ||
                        typeof(T) == typeof(double))
                    {
                        _numberType = NumberType.FloatingPoint;
                    }
                    else
                    {
                        _numberType = NumberType.Unknown;
                    }
                }
                _numberTypeSet = true;
                return _numberType;
			}

			public bool NumberFromString(string inStr)
			{
				try
				{
					// Convert.ChangeType throws on text that does not fit T, for example "1.5" for
					// int, and that throw becomes a false result with Value left unchanged.
					Value = (T)Convert.ChangeType(inStr, typeof(T));
				}
				catch (Exception)
				{
                    return false;
				}

				return true;
			}

			public string NumberToString()
			{
				return Value.ToString();
			}

			public string NumberToStringExcSign(out bool sign)
			{
				//Compare to zero to avoid fractional rounding
				if (Value.CompareTo(ZeroValue) == 0)
				{
					sign = true;
					return "0";
				}

				// A non-negative value gives sign true. For a negative value, ToString starts with
				// "-", so Substring(1) drops it: -12 gives "-12" and then "12".
				sign = Value.CompareTo(ZeroValue) >= 0;
				string num = Value.ToString();
                
				if (sign)
				{
					return num;
				}

				return num.Substring(1);
			}

			public bool IsZero => Value.CompareTo(ZeroValue) == 0;
            #endregion

            #region Standard Num

            private T Abs()
			{
				if (_numberType == NumberType.FloatingPoint)
				{
					return Value.CompareTo(ZeroValue) >= 0
						       ? Value
						       : (T)Convert.ChangeType(-(double)Convert.ChangeType(Value, typeof(double)), typeof(T));
				}

				if (_numberType == NumberType.Integer)
				{
					return Value.CompareTo(ZeroValue) >= 0
						       ? Value
						       : (T)Convert.ChangeType(-(long)Convert.ChangeType(Value, typeof(long)), typeof(T));
				}

				throw new Exception("Do not know number type");
			}

			#endregion

            private NumberType _numberType;
            private bool _numberTypeSet = false;
            private T _zeroValue;
            private bool _zeroValueSet = false;
        }

		#endregion
	}
}
