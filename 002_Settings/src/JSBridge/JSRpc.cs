/*
 * Message with a string Type tag and an untyped Data payload.
 */
using System;
using Newtonsoft.Json;

namespace PolarisApi.JSBridge
{
    [Serializable]
    public class JsRpc
    {
        public String Type;
        public object Data;

        public JsRpc()
        {
        }
    }


}
