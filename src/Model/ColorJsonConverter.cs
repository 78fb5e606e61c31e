using System;
using System.Windows.Media;
using Newtonsoft.Json;

namespace Spotlight.Model
{
	/// <summary>
	/// Writes a Color as its "#AARRGGBB" text and reads it back.
	/// </summary>
	public class ColorJsonConverter : JsonConverter<Color>
	{
		public override void WriteJson(JsonWriter writer, Color value, JsonSerializer serializer)
		{
			writer.WriteValue(value.ToString());
		}

		public override Color ReadJson(JsonReader reader, Type objectType, Color existingValue, bool hasExistingValue, JsonSerializer serializer)
		{
			return (Color)ColorConverter.ConvertFromString((string)reader.Value);
		}
	}
}
