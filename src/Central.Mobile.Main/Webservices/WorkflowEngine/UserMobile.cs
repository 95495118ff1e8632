/*
 * The authenticated user returned by Authenticate. Analytics formats it as "FirstName SurName
 * (Ref)"; EnabledPolicies maps string keys to string arrays.
 */
using System;
using System.Collections.Generic;

namespace Central.Mobile.Main.Webservices.WorkflowEngine
{
    public class UserMobile
    {
        public int		Ref						{get; set; }
		public string	FirstName				{get; set; }
		public string	SurName					{get; set; }
		public bool		AllowDesktopAccess		{get; set; }
		public bool		AllowMobileAccess		{get; set; }
		public bool		AllowMobileBilling		{get; set; }
		public int		TimeZoneCountryId		{get; set; }
		public int		TimeZoneStateId			{get; set; }
        public Dictionary<string, string[]> EnabledPolicies { get; set; }
        public Guid SessionUid { get; set; }
    }
}
