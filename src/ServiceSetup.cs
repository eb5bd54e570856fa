/*
 * Data for talking to a dialogue model: Turn is one spoken line, ServiceSetup holds the provider
 * kind, endpoint, model, key and timeout, and ServiceCall carries a ready URL, headers and body.
 * Ready reads the model and endpoint through Service.ModelOf and Service.EndpointOf rather than
 * from the raw fields.
 */
using System.Collections.Generic;

namespace MidgardPlus.Minds
{
    /// <summary>One dialogue turn, spoken by the player or by the NPC.</summary>
    public sealed class Turn
    {
        /// <summary>Who spoke: user or assistant.</summary>
        public string Role = "user";
        /// <summary>What was said.</summary>
        public string Text = "";

        public Turn() { }
        /// <summary>
        /// A null text becomes empty, so this constructor never leaves Text null.
        /// </summary>
        public Turn(string role, string text) { Role = role; Text = text ?? ""; }
    }

    /// <summary>Which model an agent uses and how to reach it. Endpoint and
    /// model may be left empty; <c>Service.EndpointOf</c> /
    /// <c>Service.ModelOf</c> give the values in use.</summary>
    public sealed class ServiceSetup
    {
        /// <summary>
        /// Passed along with the setup to Service.ModelOf and Service.EndpointOf when the values in
        /// use are worked out.
        /// </summary>
        public ServiceKind Kind;

        /// <summary>True when a model is set and either a key is given or the endpoint is local.</summary>
        public bool Ready { get { return !string.IsNullOrWhiteSpace(Service.ModelOf(this)) && (!string.IsNullOrWhiteSpace(Key) || Service.IsLocal(Service.EndpointOf(this))); } }
        /// <summary>Where to talk to (empty = the kind's default).</summary>
        public string Endpoint = "";
        /// <summary>Which model to use (empty = the kind's default).</summary>
        public string Model = "";
        /// <summary>API key, for cloud providers.</summary>
        public string Key = "";
        /// <summary>Seconds to wait before failing.</summary>
        public int TimeoutSeconds = 30;
    }

    /// <summary>What to send to a provider, and where: the URL, the
    /// headers and the body.</summary>
    public sealed class ServiceCall
    {
        /// <summary>Where to send the request.</summary>
        public string Url = "";
        /// <summary>Headers to add to the HTTP request, in order.</summary>
        public readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        /// <summary>The request's body.</summary>
        public string Body = "";
    }
}
