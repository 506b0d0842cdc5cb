using Microsoft.AspNetCore.Mvc.Formatters;
using System;
using System.IO;
using System.Threading.Tasks;

namespace DorviLia.FC.ServiceProviderAPI.Fromatters
{
    /// <summary>
    /// Binds the raw request body only to string parameters. Nothing is parsed, so the action
    /// receives the text unchanged.
    /// </summary>
    public class JsonInputFormatter : InputFormatter
    {
        public JsonInputFormatter()
        {
            SupportedMediaTypes.Add("application/json");
        }

        public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context)
        {
            var request = context.HttpContext.Request;
            // Disposing the reader also disposes the request body stream.
            using (var reader = new StreamReader(request.Body))
            {
                var content = await reader.ReadToEndAsync();
                return await InputFormatterResult.SuccessAsync(content);
            }
        }

        protected override bool CanReadType(Type type)
        {
            return type == typeof(string);
        }
    }
}
