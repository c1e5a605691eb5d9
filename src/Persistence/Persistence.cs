/*
 * Gives the ledger a JSON codec and a persistent outbox for grants. Codec serializes values with
 * DataContractJsonSerializer, deep-copies them by a round trip and hashes bytes to lowercase hex
 * SHA-256. DurableOutbox writes each grant as base64 JSON through SetOpaque under a prefixed
 * hashed key, reads those entries back from State.Unknown per player, and removes one on
 * acknowledgement. LedgerState is the serializable record that holds these entries alongside the
 * other ledger data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using BeyondMastery.Core;

namespace BeyondMastery.Persistence {
    public static class Codec {
        public static byte[] Encode<T>(T value) { using(var stream=new MemoryStream()) { new DataContractJsonSerializer(typeof(T)).WriteObject(stream,value);return stream.ToArray(); } }
        public static T Decode<T>(byte[] bytes) { using(var stream=new MemoryStream(bytes)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream); }
        /// <summary>
        /// The result comes from new serialized bytes, so it shares no object references with the
        /// input.
        /// </summary>
        public static T Copy<T>(T value)=>Decode<T>(Encode(value));
        /// <summary>
        /// A 32-byte digest becomes 64 hex characters once the dashes are removed.
        /// </summary>
        public static string Hash(byte[] bytes) { using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
        public static string Key(string value)=>Hash(Encoding.UTF8.GetBytes(value));
    }

    public static class DurableOutbox {
        const string Prefix="network.outbox.v1.";
        /// <summary>
        /// Newlines keep the fields apart, so "a"+"bc" and "ab"+"c" give different keys; hashing
        /// gives a fixed-length key.
        /// </summary>
        static string Key(Grant g)=>Prefix+Codec.Key(g.Player+"\n"+g.Id+"\n"+g.Run);
        public static void Enqueue(Ledger ledger,Grant grant) {
            // A grant that is already queued returns here before the capacity check, so
            // re-enqueuing it succeeds even when the outbox is full.
            var key=Key(grant);if(ledger.State.Unknown.ContainsKey(key))return;
            if(ledger.State.Unknown.Keys.Count(k=>k.StartsWith(Prefix))>=512)throw new InvalidOperationException("Durable host evidence outbox is full");
            ledger.SetOpaque(key,Convert.ToBase64String(Codec.Encode(grant)));
        }
        /// <summary>
        /// Every prefixed entry is decoded before the player filter is applied.
        /// </summary>
        public static Grant[] ForPlayer(Ledger ledger,string player)=>ledger.State.Unknown.Where(p=>p.Key.StartsWith(Prefix))
            .Select(p=>Codec.Decode<Grant>(Convert.FromBase64String(p.Value))).Where(g=>g.Player==player).ToArray();
        public static void Acknowledge(Ledger ledger,Grant grant)=>ledger.RemoveOpaque(Key(grant));
    }

    [DataContract] public sealed class LedgerState {
        [DataMember] public string Profile;
        [DataMember] public long Sequence;
        [DataMember] public int Generation;
        [DataMember] public int Schema=1;
        [DataMember] public Dictionary<string,string> Decisions=new Dictionary<string,string>();
        [DataMember] public Dictionary<string,Grant> Grants=new Dictionary<string,Grant>();
        [DataMember] public HashSet<string> DeliveryClaims=new HashSet<string>();
        [DataMember] public Dictionary<string,string> Settings=new Dictionary<string,string>();
        [DataMember] public Dictionary<string,string> Unknown=new Dictionary<string,string>();
    }
}
