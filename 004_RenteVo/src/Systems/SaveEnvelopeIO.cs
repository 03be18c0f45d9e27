using ProtoBuf;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace RenteVo.Systems
{
    /// <summary>
    /// Versioned save-blob wrapper. A WorldData save is wrapped in a
    /// <see cref="SaveEnvelope{TPayload}"/> before <see cref="SerializerUtil.Serialize"/>
    /// flattens it to the world save. The schema-version field lets a load reject a blob
    /// written under a different schema instead of silently reading mismatched fields.
    ///
    /// The payload's own field tags are scoped to the payload's message type, so the
    /// wrapper's tags do not collide with anything the payload declared.
    /// </summary>
    [ProtoContract]
    public sealed class SaveEnvelope<TPayload> where TPayload : class
    {
        /// <summary>
        /// Tags 1 to 3 are the stored layout; renumbering them makes older blobs decode into the
        /// wrong fields.
        /// </summary>
        [ProtoMember(1)]
        public int SchemaVersion;
        /// <summary>
        /// TPayload must be a protobuf-serializable type, or Serialize and Deserialize will fail
        /// when this member is written or read.
        /// </summary>
        [ProtoMember(2)]
        public TPayload Payload;

        // Records whether a payload was attached at save time, so the two null cases on
        // load can be told apart:
        //   PayloadPresent == true,  Payload == null   → payload was empty at save time
        //   PayloadPresent == false, Payload == null   → no payload was attached
        [ProtoMember(3)]
        public bool PayloadPresent;
    }

    /// <summary>
    /// Loads and saves a payload type wrapped in a <see cref="SaveEnvelope{TPayload}"/>.
    /// Keeping the wrapper and the IO in one place lets every handler share the same
    /// versioned load/save path.
    /// </summary>
    public static class SaveEnvelopeIO
    {
        /// <summary>
        /// Attempts to decode an envelope-wrapped save of <typeparamref name="TPayload"/>
        /// from the server's per-world key-value store.
        ///
        /// Failure outcomes, each distinguishable in the reason string:
        ///
        /// <list type="bullet">
        ///   <item><description>Read failed: GetData threw.</description></item>
        ///   <item><description>Missing blob: GetData returned null or an empty byte
        ///     array (first run on a fresh world, or the key was never written).</description></item>
        ///   <item><description>Wrapper deserialize failed: the envelope wrapper itself
        ///     could not be decoded, either corrupt bytes or a pre-envelope (legacy naked
        ///     payload) blob, or it decoded to null.</description></item>
        ///   <item><description>Schema version mismatch: wrapper decoded cleanly but the
        ///     stored version integer did not equal <paramref name="expectedVersion"/>.</description></item>
        ///   <item><description>Null payload: the envelope carried no payload.</description></item>
        /// </list>
        ///
        /// Every failure returns false with <paramref name="payload"/> null, so the
        /// handler starts from its own defaults. The reason strings use distinct text for
        /// each branch so they can be searched for individually in the log.
        /// </summary>
        public static bool TryLoad<TPayload>(
            ICoreServerAPI sapi,
            string key,
            int expectedVersion,
            out TPayload payload,
            out string reason)
            where TPayload : class
        {
            payload = null;
            reason = "";

            byte[] bytes;
            try
            {
                // Only this read is wrapped, so a failure here is reported separately from a
                // decode failure.
                bytes = sapi.WorldManager.SaveGame.GetData(key);
            }
            catch (System.Exception e)
            {
                reason = $"GetData threw: {e.Message}";
                return false;
            }

            // An empty array is treated the same as a missing key.
            if (bytes == null || bytes.Length == 0)
            {
                reason = "no save data present (first run or key never written)";
                return false;
            }

            SaveEnvelope<TPayload> envelope;
            try
            {
                envelope = SerializerUtil.Deserialize<SaveEnvelope<TPayload>>(bytes);
            }
            catch (System.Exception e)
            {
                // A naked (pre-envelope) payload blob may fail here because its field tags
                // do not match the wrapper's.
                reason = $"deserialization threw: {e.Message} "
                       + $"(likely pre-envelope legacy format, {bytes.Length} bytes)";
                return false;
            }

            if (envelope == null)
            {
                reason = "envelope deserialized to null";
                return false;
            }

            // The version must match exactly. A blob from an older or newer schema is refused, and
            // the handler starts from defaults.
            if (envelope.SchemaVersion != expectedVersion)
            {
                reason = $"schema version mismatch "
                       + $"(stored={envelope.SchemaVersion}, expected={expectedVersion})";
                return false;
            }

            // Both null-payload branches return false; only the reason text differs. Callers that
            // treat an empty save as valid must check the reason.
            if (envelope.Payload == null)
            {
                // PayloadPresent distinguishes a payload that was empty at save time from
                // a blob that was written with no payload attached.
                if (envelope.PayloadPresent)
                {
                    // This branch returns false, so callers start from defaults even though the
                    // stored state was valid.
                    reason = "payload was empty at last save (0 entries; valid state)";
                    return false;
                }
                reason = "envelope payload is null (blob was written with no data attached)";
                return false;
            }

            payload = envelope.Payload;
            return true;
        }

        /// <summary>
        /// Serializes <paramref name="payload"/> inside an envelope stamped with
        /// <paramref name="schemaVersion"/> and writes the result to the per-world
        /// key-value store. Never throws: a failure returns false with
        /// <paramref name="bytesWritten"/> zero and the exception message in
        /// <paramref name="reason"/>.
        ///
        /// <para>
        /// Callers should pass the same version integer here as they pass to
        /// <see cref="TryLoad{TPayload}"/> on the matching deserialize.
        /// </para>
        /// </summary>
        public static bool TrySave<TPayload>(
            ICoreServerAPI sapi,
            string key,
            TPayload payload,
            int schemaVersion,
            out int bytesWritten,
            out string reason)
            where TPayload : class
        {
            // Set before the try so the out values are defined on the failure path too.
            bytesWritten = 0;
            reason = "";

            try
            {
                var envelope = new SaveEnvelope<TPayload>
                {
                    SchemaVersion = schemaVersion,
                    Payload = payload,
                    // Mark "present" so TryLoad can tell an empty payload apart from a
                    // save that had no payload attached.
                    PayloadPresent = payload != null,
                };

                // Serializing and storing share one try, so reason alone does not show which step
                // failed.
                byte[] raw = SerializerUtil.Serialize(envelope);
                sapi.WorldManager.SaveGame.StoreData(key, raw);
                // Set only after StoreData returns, so a failed store leaves bytesWritten at 0.
                bytesWritten = raw.Length;
                return true;
            }
            catch (System.Exception e)
            {
                reason = e.Message;
                return false;
            }
        }
    }
}
