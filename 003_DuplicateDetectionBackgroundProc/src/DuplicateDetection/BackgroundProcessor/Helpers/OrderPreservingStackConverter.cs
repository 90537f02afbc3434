using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DuplicateDetection.BackgroundProcessor.Helpers
{
    /// <summary>
    /// JSON converter that round-trips a <see cref="Stack{T}"/> without reversing it.
    /// <para>
    /// This converter writes a <see cref="Stack{T}"/> as an array in top-of-stack-first
    /// order, and reads it back as a stack whose pops return the items in that original order.
    /// </para>
    /// </summary>
    public class OrderPreservingStackConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Stack<T>);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            // Stack<T> enumerates top-of-stack first.
            writer.WriteStartArray();
            // For example, a stack with A on top, then B, then C is written as [A, B, C].
            foreach (var item in (Stack<T>)value)
            {
                serializer.Serialize(writer, item);
            }
            writer.WriteEndArray();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            // A JSON array that reads as null becomes an empty stack.
            var items = serializer.Deserialize<List<T>>(reader) ?? new List<T>();
            var stack = new Stack<T>(items.Count);
            // Push in reverse: the top of the stack (the first item) gets pushed last, so order survives.
            for (var i = items.Count - 1; i >= 0; i--)
            {
                // [A, B, C] pushes C, then B, then A, so A is back on top and pops come out as A,
                // B, C.
                stack.Push(items[i]);
            }
            return stack;
        }
    }
}
