using System;

namespace Telvovio.Aib.Server {
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
	public sealed class AibExceptionAttribute : Attribute {
		/// <summary>
		/// Aib output error code from model/protocol enumeration GAibErrors.
		/// Example: [AibException((int) AibErrorCodes.SchematronError, RES.TooMuchItems)]
		/// </summary>
		public readonly int Code;

		/// <summary>
		/// Message resource code from current form. Format result is shown as output message text <!--code--> <!--m0--> <!--m1-->
		/// Example: [AibException((int) AibErrorCodes.SchematronError, RES.TooMuchItems)]
		/// </summary>
		public readonly int ResourceCode;

		public AibExceptionAttribute(int code, int resourceCode) {
			Code = code;
			ResourceCode = resourceCode;
		}
	}
}
