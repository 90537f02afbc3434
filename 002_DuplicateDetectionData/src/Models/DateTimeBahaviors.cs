/*
 * Names three date-time behaviour strings as static read-only fields; an instance carries no
 * state.
 */
using System;

namespace DuplicateDetection.Data.Models
{
	public class DateTimeBahaviors
	{
		public DateTimeBahaviors() { }
		public static readonly string UserLocal = "UserLocal";
		public static readonly string DateOnly = "DateOnly";
		public static readonly string TimeZoneIndependent = "TimeZoneIndependent";
	}
}
