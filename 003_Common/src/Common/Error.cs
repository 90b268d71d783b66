/*
 * Exception whose Message is the public Msg field, which request handlers send back as the reply.
 */
using System;

namespace Tools.Common
{
	public class Error : Exception
	{
		public String Msg;

		public Error(String message)
		{
			this.Msg = message;
		}

		public override String Message
		{
			get { return Msg; }
		}
	}
}
