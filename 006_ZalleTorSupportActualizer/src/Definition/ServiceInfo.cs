/*
 * Holds a service's name and an integer timeout as plain settable properties, with no validation.
 */
using System;

namespace ZalleTor.Support.Actualizer.Definition
{
	public class ServiceInfo
	{
		String name;

		public String Name
		{
			get { return name; }
			set { name = value; }
		}

		/// <summary>
		/// Defaults to zero until set; its unit is not defined here.
		/// </summary>
		Int32 timeout;

		public Int32 Timeout
		{
			get { return timeout; }
			set { timeout = value; }
		}

	}
}
