/*
 * Defines the result wrapper returned by the web service calls, along with the token, workflow and
 * workflow-property data classes those calls exchange. A ReturnValue holds a value, one or more
 * errors, or both. Callers check HasErrors before calling GetValue, because GetValue throws once
 * any error is recorded.
 */
using System;
using System.Collections.Generic;
using Central.Mobile.Main.Webservices.ContentEngine;
using Central.Mobile.Main.Webservices.Data;
using Central.Mobile.Main.Webservices.WorkflowEngine;
using Timer = System.Timers.Timer;

namespace Central.Mobile.Main.Webservices
{
    /// <summary>
    /// One error entry: the caught exception, if any, and a free-text description.
    /// </summary>
    public struct ReturnValueError
    {
        public Exception Exception { get; }
        public string Description { get; }

        public ReturnValueError(Exception exception, string description)
        {
            Exception = exception;
            Description = description;
        }

        public override string ToString()
        {
            // Gives the exception's text when there is one. Otherwise it gives "exception ==
            // null." followed by a space and the description, or just "exception == null." when
            // the description is null.
            return Exception?.ToString() ?? "exception == null." + (Description != null ? " " + Description : "");
        }
    }

    public class ReturnValue<T>
    {
        private T _returnVal;
        private List<ReturnValueError> _errors = new List<ReturnValueError>();

        public ReturnValue(T returnValue)
        {
            _returnVal = returnValue;
        }

        /// <summary>
        /// Keeps both a value and an error. HasErrors reports true, so GetValue throws rather than
        /// returning this value.
        /// </summary>
        public ReturnValue(T returnValue, ReturnValueError error)
        {
            _returnVal = returnValue;
            _errors.Add(error);
        }

        public ReturnValue(ReturnValueError error)
        {
            _returnVal = default (T);
            _errors.Add(error);
        }

        /// <summary>
        /// The description is the exception's full text.
        /// </summary>
        public ReturnValue(Exception error)
        {
            _returnVal = default(T);
            _errors.Add(new  ReturnValueError(error, error.ToString()));
        }
        
        public bool HasErrors()
        {
            return _errors.Count > 0;
        }

        /// <summary>
        /// Returns the first recorded error, or an entry with a null exception and an empty
        /// description when there is none.
        /// </summary>
        public ReturnValueError GetError()
        {
            if (_errors.Count > 0)
            {
                return _errors[0];
            }

            return new ReturnValueError(null, string.Empty);
        }

        /// <summary>
        /// When errors are recorded, this rethrows the first error's exception. If that error has
        /// no exception, it throws a new exception carrying the description. Later errors are never
        /// examined.
        /// </summary>
        public T GetValue()
        {
            if (_errors.Count == 0)
            {
                return _returnVal;
            }

            foreach (ReturnValueError error in _errors)
            {
                if (error.Exception != null)
                {
                    throw error.Exception;
                }

                throw new Exception("Unrecognised exception: " + error.Description);
            }

            return _returnVal;
        }

        /// <summary>
        /// Returns false when any error exists or the value is null. For a non-nullable value type,
        /// the value counts as present even when it is the default.
        /// </summary>
        public bool HasValue()
        {
            if (_errors.Count > 0)
            {
                return false;
            }

            return _returnVal != null;
        }
    }

    public class TokenMobile
    {
        public int TokenId { get; set; }
        public string DisplayName { get; set; }
        public string Workflow { get; set; }
        public float WorkflowVersion { get; set; }
        public string CurrentPlace { get; set; }
        public string CurrentPlaceDisplayName { get; set; }
        /// <summary>
        /// WorkflowObjectGroup.NeedsRefresh compares this value numerically to detect a newer copy
        /// of the token on the server.
        /// </summary>
        public long LastModified { get; set; }
        public int LastUser { get; set; }
        public int Owner { get; set; }

        public enum OwnershipType { Group, Person };

        public OwnershipType CurrentOwnershipType { get; set; }

        public string Ref { get; set; }
        public string HighlightColour { get; set; }

        public long CreatedDate { get; set; }
        public long ReactivatedDate { get; set; }

        public int Rank { get; set; }
        public bool Private { get; set; }
        public int EsclationStep { get; set; }
        public string Hash { get; set; }
        public long ContentLastModified { get; set; }
    }

    public class WorkflowMobile
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public float Version { get; set; }
        public WorkflowPropertyMobile[] Properties { get; set; }
    }

    public class WorkflowPropertyMobile
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
