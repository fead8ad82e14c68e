/*
 * Read-only Json.NET converter for ITicket: it loads each JSON object, chooses LocateTicket or
 * FreeformTicket from its origin field and fills the new instance. CanWrite is false, so writing
 * uses default serialization.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PolarisApi.Tickets;

namespace PolarisApi
{
    public class JsonTicketConverter : JsonConverter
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
            // Only the exact ITicket type matches, not its implementing classes.
            return objectType == typeof(ITicket);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new InvalidOperationException("Use default serialization.");
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Load this into a JObject to figure out what type it is
            var jTicket = JObject.Load(reader);
            ITicket ret = null;

            // Reads only the lowercase origin key, unlike JsonResponseConverter, which also
            // accepts Origin; the case strings match the Origin constants of the two ticket
            // classes.
            switch (jTicket["origin"].ToString())
            {
                case "LOCATE": ret = new LocateTicket(); break;
                case "FREEFORM": ret = new FreeformTicket(); break;
            }

            // Replays the loaded object through a new reader so the serializer fills the chosen
            // instance.
            serializer.Populate(jTicket.CreateReader(), ret);

            return ret;
        }
    }
}
