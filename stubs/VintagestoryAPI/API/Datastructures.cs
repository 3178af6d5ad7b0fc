// Stand-in for Vintagestory.API.Datastructures: attribute trees (synced from an entity's server copy to its
// client copy) and read-only JSON objects.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    public interface IAttribute
    {
    }

    public interface ITreeAttribute : IAttribute
    {
        object this[string key] { get; set; }
        float GetFloat(string key, float defaultValue = 0);
        void SetFloat(string key, float value);
        bool GetBool(string key, bool defaultValue = false);
        void SetBool(string key, bool value);
        ITreeAttribute GetTreeAttribute(string key);
    }

    public class TreeAttribute : ITreeAttribute
    {
        /// <summary>
        /// This stub keeps values as plain objects, while the game's TreeAttribute stores them as
        /// typed IAttribute values.
        /// </summary>
        protected readonly Dictionary<string, object> values = new();

        public object this[string key]
        {
            get => values.GetValueOrDefault(key);
            set => values[key] = value;
        }

        public float GetFloat(string key, float defaultValue = 0) => values.TryGetValue(key, out object value) ? Convert.ToSingle(value) : defaultValue;

        public void SetFloat(string key, float value) => values[key] = value;

        public bool GetBool(string key, bool defaultValue = false) => values.TryGetValue(key, out object value) ? (bool)value : defaultValue;

        public void SetBool(string key, bool value) => values[key] = value;

        public ITreeAttribute GetTreeAttribute(string key) => values.GetValueOrDefault(key) as ITreeAttribute;

        public TreeAttribute Clone()
        {
            var copy = new TreeAttribute();
            foreach (var pair in values)
            {
                copy.values[pair.Key] = CloneValue(pair.Value);
            }
            return copy;
        }

        public bool Equals(IWorldAccessor world, TreeAttribute other)
        {
            return other != null && values.Count == other.values.Count && values.All(pair =>
                other.values.TryGetValue(pair.Key, out object value) && pair.Value switch
                {
                    TreeAttribute tree => tree.Equals(world, value as TreeAttribute),
                    ItemStack stack => value is ItemStack otherStack && stack.StackSize == otherStack.StackSize && stack.Equals(world, otherStack),
                    _ => Equals(pair.Value, value)
                });
        }

        protected static object CloneValue(object value) => value switch
        {
            TreeAttribute tree => tree.Clone(),
            ItemStack stack => stack.Clone(),
            _ => value
        };
    }

    /// <summary>The entity's watched attributes: a path marked dirty on the server copy reaches the client copy.</summary>
    public class SyncedTreeAttribute : TreeAttribute
    {
        private readonly List<(string Path, Action Listener)> listeners = new();

        internal SyncedTreeAttribute ClientCopy;

        public void RegisterModifiedListener(string path, Action listener) => listeners.Add((path, listener));

        /// <summary>
        /// In this stub the value is copied (trees and stacks cloned) straight into the client
        /// copy, and that copy's listeners run within this same call, whereas the game sends dirty
        /// paths to clients over the network.
        /// </summary>
        public void MarkPathDirty(string path)
        {
            if (ClientCopy != null)
            {
                ClientCopy.values[path] = CloneValue(values.GetValueOrDefault(path));
                ClientCopy.MarkPathDirty(path);
            }
            foreach (var (_, listener) in listeners.Where(entry => entry.Path == path).ToList())
            {
                listener();
            }
        }
    }

    public class JsonObject
    {
        public readonly JToken Token;

        public JsonObject(JToken token)
        {
            Token = token;
        }

        public JsonObject this[string key] => new JsonObject((Token as JObject)?[key]);

        public bool Exists => Token != null && Token.Type != JTokenType.Null;

        public float AsFloat(float defaultValue = 0)
        {
            return Token?.Type is JTokenType.Float or JTokenType.Integer ? Token.Value<float>() : defaultValue;
        }

        public int AsInt(int defaultValue = 0) => Token?.Type is JTokenType.Integer ? Token.Value<int>() : defaultValue;

        public string AsString(string defaultValue = null) => Token?.Type == JTokenType.String ? Token.Value<string>() : defaultValue;

        public JsonObject[] AsArray() => (Token as JArray)?.Select(token => new JsonObject(token)).ToArray() ?? Array.Empty<JsonObject>();
    }
}
