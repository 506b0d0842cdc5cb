/*
 * Collects who acted, where in the code, and from which address, then renders it as one labelled
 * audit line. Both constructors stamp the current UTC time. The one that takes an HttpContext also
 * fills CallingIpAddress and a header summary, and skips both when the context is null.
 * ToString(status) joins only the non-blank fields in a fixed order. Error and ExtraDetails are
 * set afterwards through init.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System.Text;

namespace DorviLia.Appliance.Core.Library.Audit
{
	public class AuditDetails    
	{
		/// <summary>
		/// These are compared against lower-cased header names, so any casing of these keys is left
		/// out of the header summary.
		/// </summary>
		private readonly List<string> _headerKeysToNotLog = new() { "authorization", "api-key", "cookie" };
		private string? _headers;

		public AuditDetails(string codeLocation, string? username = null, string? functionality = null)
		{
			Time = DateTimeOffset.UtcNow;
			CodeLocation = codeLocation;
			Functionality = functionality;
			Username = username;
		}

		public AuditDetails(string codeLocation, HttpContext? httpContext, string? username = null, string? functionality = null)
		{
			Time = DateTimeOffset.UtcNow;
			CodeLocation = codeLocation;
			Functionality = functionality;
			Username = username;

			if (httpContext != null) 
			{
				SetCallingIpAddress(httpContext);
				SetHeaders(httpContext);
			}
		}

		/// <summary>
		/// Uses the first non-blank of X-Forwarded-For, then X-Forwarded-Proto, then the
		/// connection's remote address. If the connection exists but has no address, the value is
		/// "Unknown IP". If neither the request nor the connection exists, the property stays null.
		/// </summary>
		private void SetCallingIpAddress(HttpContext httpContext)
		{
			if (httpContext?.Request != null)
			{
				//X-Forwarded-For has to be set for the audit log to include ip and log skips validation, to make sure both do not exist at the same time.
				var forwarded = httpContext.Request.Headers["X-Forwarded-For"].FirstOrDefault();
				if (!string.IsNullOrWhiteSpace(forwarded))
				{
					CallingIpAddress = forwarded;
					return;
				}
				//X-Forwarded-Proto only exist with https traffic. Prevents multiple values on http traffic
				var forwardedProto = httpContext.Request.Headers["X-Forwarded-Proto"].FirstOrDefault(); 
				if (!string.IsNullOrWhiteSpace(forwardedProto))
				{
					CallingIpAddress = forwardedProto;
					return;
				}
			}
			//Get ip sent from caller
			if (httpContext?.Connection != null)
			{
				var ipAddress = httpContext.Connection.RemoteIpAddress?.ToString();
				if (!string.IsNullOrWhiteSpace(ipAddress))
				{
					CallingIpAddress = ipAddress;
					return;
				}
				CallingIpAddress = "Unknown IP";
			}
		}

		private void SetHeaders(HttpContext httpContext)
		{
			if (httpContext?.Request?.Headers == null)
			{
				_headers = string.Empty;
				return;
			}
			var sb = new StringBuilder();
			var headers = httpContext.Request.Headers.Where(h => !_headerKeysToNotLog.Contains(h.Key.ToLower())).ToList();

			foreach (var header in headers)
			{
				sb.Append($"{header.Key}: {header.Value}; ");
			}

			if (!string.IsNullOrEmpty(httpContext?.Request?.Method))
			{
				sb.Append($"HTTP Method: {httpContext.Request.Method};");
			}
			
			_headers = sb.ToString();
		}
		

		public string ToString(AuditStatus status)
		{
		    var sb = new StringBuilder();
		    sb.Append("[veldelor.audit]");sb.Append(" ");
			sb.Append(this.Time.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));sb.Append(" ");
		    AppendLabelAndValue(sb, "Status", status.ToString());
		    AppendLabelAndValue(sb, "User", this.Username);
		    AppendLabelAndValue(sb, "CodeLocation", this.CodeLocation);
		    AppendLabelAndValue(sb, "Functionality", this.Functionality);
		    AppendLabelAndValue(sb, "CallingIP", this.CallingIpAddress);
		    AppendLabelAndValue(sb, "ExtraDetails", this.ExtraDetails);
		    AppendLabelAndValue(sb, "Headers", this._headers);
		    AppendLabelAndValue(sb, "Error", this.Error);
		    // Status is never blank, so at least one ", " separator is always appended, and this
		    // removes the last one.
		    sb.Remove(sb.Length - 2, 2);
		    return sb.ToString();
		}

		/// <summary>
		/// Skips null or whitespace values, so an absent field leaves no label in the line.
		/// </summary>
		private void AppendLabelAndValue(StringBuilder sb, string label, string? value)
		{
		    if (!string.IsNullOrWhiteSpace(value))
		    {
			    sb.Append(label);
			    sb.Append(": ");
			    sb.Append(value);
			    sb.Append(", ");
		    }
		}


		DateTimeOffset Time { get; }
		string CodeLocation { get; }
		string? Functionality { get; }
		string? Username { get; }
		public string? CallingIpAddress { get; set; }

		//No validations applied
		public string? Error { get; init; }
		public string? ExtraDetails { get; init; }
	}
}
