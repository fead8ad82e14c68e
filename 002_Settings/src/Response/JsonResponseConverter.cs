/*
 * Read-only Json.NET converter for IResponse values: it loads each JSON object, picks a concrete
 * response class from its origin field and fills that instance. Writing is disabled, so
 * serialization falls back to the default path.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PolarisApi.Responses;

namespace PolarisApi
{
    public class JsonResponseConverter : JsonConverter
    {
        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }

        public override bool CanRead
        {
            get
            {
                return true;
            }
        }

        public override bool CanConvert(Type objectType)
        {
            // Matches only the exact interface type, not the classes that implement it.
            return (objectType == typeof(IResponse));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new InvalidOperationException("Use default serialization.");
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Load this into a JObject to figure out what type it is
            var jResponse = JObject.Load(reader);
            IResponse ret = null;

            // Accepts the field as either origin or Origin, checking lowercase first.
            var type = jResponse["origin"] ?? jResponse["Origin"];
            switch (type.ToString())
            {
                case "LOCATE": ret = new LocateTicketResponse(); break;
                case "FREEFORM": ret = new FreeformTicketResponse(); break;
            }

            // Re-reads the already loaded object through a new reader so the serializer can fill
            // the chosen instance's members.
            serializer.Populate(jResponse.CreateReader(), ret);

            return ret;
        }
    }
}
