using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client.Events;
using DorviLia.Core.Library.Log;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.Models;

public static class RabbitmqMessageParsingHelper
{
    /// <summary>
    /// Reads a delivery as a Message whose Content is left as parsed JSON. Throws on an
    /// undecodable, empty or whitespace body, invalid JSON, a JSON null literal, or missing
    /// Content.
    /// </summary>
    public static Message<object> GetMessageWithContentAsJsonObject(BasicDeliverEventArgs eventArgs)
    {
        string bodyParsed;
        try
        {
            var body = eventArgs.Body.ToArray();
            bodyParsed = Encoding.UTF8.GetString(body);
        }
        catch (Exception e)
        {
            throw new Exception(
                $"Failed with '{e.Message}' when trying to get the raw body from a RabbitMq message.",
                e);
        }

        if (string.IsNullOrWhiteSpace(bodyParsed))
        {
            throw new Exception(
                "RabbitMq message was empty, expected an json string in the VELDELOR Message format (Id, Version, SenderId, ContentType++).");
        }

        Message<object> message = null;
        try
        {
            message = JsonConvert.DeserializeObject<Message<object>>(bodyParsed);
        }
        catch (Exception e)
        {
            var newException = new Exception($"RabbitMq message was not a valid JSON, deserialize failed with '{e.Message}'. If debug mode is on, the full string of the message will be logged.");
            // The raw body travels as exception data rather than in the exception text.
            newException.AddData_withUniqueKey("MESSAGE_STRING", bodyParsed);
            throw newException;
        }

        if (message == null)
        {
            throw new Exception($"RabbitMq message was null and not the expected VELDELOR format. Actual JSON string received from RabbitMq: '{bodyParsed}'");
        }

        // A message without Content is rejected here, unlike in ParseReceivedMessageString.
        if(message.Content == null)
        {
            var newException = new Exception($"RabbitMq message '{message.Id}' of type '{message.ContentType}'. If debug mode is on, the full string of the message will be logged.");
            newException.AddData_withUniqueKey("MESSAGE_STRING", bodyParsed);
            throw newException;
        }

        return message;
    }

    /// <summary>
    /// Expects a non-null msgRaw. Returns Content as is if it is already T, converts a JToken, and
    /// throws for any other type.
    /// </summary>
    public static T GetMessageContentAsActualType<T>(Message<object> msgRaw)
    {
        var content = msgRaw.Content;

        // Already the right type
        if (content is T typed)
        {
            return typed;
        }

        // Newtonsoft deserializes Message<object>.Content as JToken
        if (content is JToken jToken)
        {
            return jToken.ToObject<T>();
        }

        throw new Exception($"Message content could not be converted to {typeof(T).Name}");
    }

    /// <summary>
    /// Parses a <see cref="Message{T}"/> message content based on the given type T.
    /// </summary>
    /// <typeparam name="T">The expected type of the message content.</typeparam>
    /// <param name="eventArgs">The event arguments received from RabbitMQ.</param>
    /// <returns>A parsed <see cref="Message{T}"/> object with the specified content type.</returns>
    public static Message<T> ParseReceivedMessage<T>(BasicDeliverEventArgs eventArgs)
    {
        string bodyParsed;
        try
        {
            var body = eventArgs.Body.ToArray();
            bodyParsed = Encoding.UTF8.GetString(body);
        }
        catch (Exception e)
        {
            throw new Exception(
                $"Failed with '{e.Message}' when trying to get the raw body from a RabbitMq message.",
                e);
        }

        return ParseReceivedMessageString<T>(bodyParsed);
    }

    /// <summary>
    /// Parses a <see cref="Message{T}"/> message content based on the given type T.
    /// </summary>
    /// <typeparam name="T">The expected type of the message content.</typeparam>
    /// <param name="bodyParsed">The raw JSON string representation of the message.</param>
    /// <returns>A parsed <see cref="Message{T}"/> object with the specified content type.</returns>
    public static Message<T> ParseReceivedMessageString<T>(string bodyParsed)
    {
        Message<T> message;
        try
        {
            message = JsonConvert.DeserializeObject<Message<T>>(bodyParsed);
        }
        catch (Exception e)
        {

            var newException = new Exception($"Failed with '{e.Message}' when trying to parse JSON text to {typeof(T).Name}.");
            // Only part of the body is kept: a 300-character body becomes its first 250 characters
            // followed by "[..]".
            newException.AddData_withUniqueKey("JSON STRING", TruncatedText(bodyParsed));
            throw newException;
        }

        // A JSON null literal deserializes to null and is rejected here. A null Content is not
        // checked.
        if (message == null)
        {
            throw new Exception(
                $"Parsed RabbitMq message was null. Expected json in {typeof(T).Name} format. Data: '{TruncatedText(bodyParsed)}'");
        }

        return message;
    }

    /// <summary>
    /// Null stays null. Text up to maxLength is returned unchanged.
    /// </summary>
    private static string? TruncatedText(string? text, int maxLength =250)
    {
        if (text == null) return null;
        return text.Length <= maxLength ? text : $"{text[..maxLength]}[..]";
    }
}
