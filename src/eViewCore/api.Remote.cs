/*
 * Defines a small binary packet format for remote-admin control messages and the lists of labelled
 * system actions offered to users. Each packet starts with a one-byte type. System action and
 * input-block packets carry one byte after it, while result packets carry an action byte, a
 * success byte, a big-endian 32-bit length and UTF-8 text. IsReliableControlPacket classifies
 * payloads by size and first byte, and the TryRead methods parse the fields after the type byte
 * from a caller-given offset, returning false instead of throwing on malformed input.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace pl.elmetix.eViewCore
{
    /// <summary>
    /// Immutable pairing of an action with its label and a SeparatorBefore flag, all set only by
    /// the constructor.
    /// </summary>
    public readonly struct RemoteSystemActionDefinition
    {
        public RemoteSystemActionDefinition(RemoteSystemAction action, string label, bool separatorBefore = false)
        {
            Action = action;
            Label = label;
            SeparatorBefore = separatorBefore;
        }

        public RemoteSystemAction Action { get; }
        public string Label { get; }
        public bool SeparatorBefore { get; }
    }

    public static class RemoteAdminProtocol
    {
        public const byte MouseMovePacketType = 20;
        public const byte MouseButtonPacketType = 21;
        public const byte MouseWheelPacketType = 22;
        public const byte TextPacketType = 40;
        public const byte KeyPacketType = 41;
        public const byte InputBlockPacketType = 50;
        public const byte SystemActionPacketType = 62;
        public const byte SystemActionResultPacketType = 63;

        public const string ReliableRelayCommand = "ADMINBIN";
        /// <summary>
        /// 65536 bytes; larger payloads are never classed as reliable control packets.
        /// </summary>
        public const int MaxReliableRelayPayloadBytes = 64 * 1024;
        /// <summary>
        /// Caps the UTF-8 message bytes in result packets, both when writing and when reading.
        /// </summary>
        public const int MaxSystemActionResultTextBytes = 700;

        public const string RebootLabel = "Reboot";
        public const string BlockLabel = "Block input";
        public const string UnblockLabel = "Unblock input";
        public const string ConsoleAdminLabel = "Admin console";
        public const string ToolsLabel = "Tools";

        /// <summary>
        /// Returns a new array on each call, so a caller may change it without affecting others;
        /// only the CmdSys entry has SeparatorBefore set.
        /// </summary>
        public static RemoteSystemActionDefinition[] GetToolActions()
        {
            return new[]
            {
                new RemoteSystemActionDefinition(RemoteSystemAction.ExploreC, "Explore C:\\"),
                new RemoteSystemActionDefinition(RemoteSystemAction.ExploreIntel, "Explore C:\\Intel"),
                new RemoteSystemActionDefinition(RemoteSystemAction.ExploreSys, "Explore C:\\SYS"),
                new RemoteSystemActionDefinition(RemoteSystemAction.CmdSys, "cmd C:\\SYS", true),
                new RemoteSystemActionDefinition(RemoteSystemAction.CmdIntel, "cmd C:\\Intel"),
                new RemoteSystemActionDefinition(RemoteSystemAction.CmdC, "cmd C:\\"),
            };
        }

        public static RemoteSystemActionDefinition[] GetAdminScriptActions()
        {
            return new[]
            {
                new RemoteSystemActionDefinition(RemoteSystemAction.CleanTempAdmin, "Clean TMP"),
            };
        }

        /// <summary>
        /// Null, empty or oversized payloads are rejected before the type byte is read; otherwise
        /// the first byte must match one of the eight packet type constants.
        /// </summary>
        public static bool IsReliableControlPacket(byte[] payload)
        {
            if (payload == null || payload.Length == 0 || payload.Length > MaxReliableRelayPayloadBytes)
            {
                return false;
            }

            var packetType = payload[0];
            return packetType == MouseMovePacketType ||
                   packetType == MouseButtonPacketType ||
                   packetType == MouseWheelPacketType ||
                   packetType == TextPacketType ||
                   packetType == KeyPacketType ||
                   packetType == InputBlockPacketType ||
                   packetType == SystemActionPacketType ||
                   packetType == SystemActionResultPacketType;
        }

        public static byte[] CreateSystemActionPacket(RemoteSystemAction action)
        {
            // Two bytes: type 62, then the action cast to a byte.
            return new[] { SystemActionPacketType, (byte)action };
        }

        public static byte[] CreateInputBlockPacket(bool blocked)
        {
            // Two bytes: type 50, then 1 to block input or 0 to unblock it.
            return new[] { InputBlockPacketType, (byte)(blocked ? 1 : 0) };
        }

        public static byte[] CreateSystemActionResultPacket(RemoteSystemAction action, bool success, string message)
        {
            // A message longer than 700 UTF-8 bytes is cut to its first 700 bytes; a null message
            // is sent as empty text.
            var messageBytes = Encoding.UTF8.GetBytes(message ?? "");
            if (messageBytes.Length > MaxSystemActionResultTextBytes)
            {
                messageBytes = messageBytes[..MaxSystemActionResultTextBytes];
            }

            // Seven header bytes precede the text; for example, the message "OK" gives 9 bytes:
            // 63, the action, 1, then 0, 0, 0, 2 and the two UTF-8 bytes.
            var payload = new byte[7 + messageBytes.Length];
            payload[0] = SystemActionResultPacketType;
            payload[1] = (byte)action;
            payload[2] = (byte)(success ? 1 : 0);
            BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(3, 4), messageBytes.Length);
            messageBytes.AsSpan().CopyTo(payload.AsSpan(7));
            return payload;
        }

        /// <summary>
        /// offset points at the action byte, which is index 1 in a packet from
        /// CreateSystemActionPacket; an out-of-range offset or an undefined action returns false
        /// with action left at default.
        /// </summary>
        public static bool TryReadSystemAction(byte[] payload, int offset, out RemoteSystemAction action)
        {
            action = default;
            if (payload == null || offset < 0 || offset >= payload.Length)
            {
                return false;
            }

            var rawAction = payload[offset];
            if (!Enum.IsDefined(typeof(RemoteSystemAction), rawAction))
            {
                return false;
            }

            action = (RemoteSystemAction)rawAction;
            return true;
        }

        public static bool TryReadSystemActionResult(byte[] payload, int offset, out RemoteSystemAction action, out bool success, out string message)
        {
            action = default;
            success = false;
            message = "";
            // offset points at the action byte, which is index 1 in a packet from
            // CreateSystemActionResultPacket; the 6 bytes for action, success and length must fit
            // from there.
            if (payload == null || offset < 0 || offset + 6 > payload.Length)
            {
                return false;
            }

            var rawAction = payload[offset];
            if (!Enum.IsDefined(typeof(RemoteSystemAction), rawAction))
            {
                return false;
            }

            var messageLength = BinaryPrimitives.ReadInt32BigEndian(payload.AsSpan(offset + 2, 4));
            // The declared length must be 0 to 700 and fit in the payload; for example, offset 1
            // in a 9-byte packet with length 2 gives 1+6+2 = 9, which passes.
            if (messageLength < 0 || messageLength > MaxSystemActionResultTextBytes || offset + 6 + messageLength > payload.Length)
            {
                return false;
            }

            action = (RemoteSystemAction)rawAction;
            // Any non-zero success byte reads as true.
            success = payload[offset + 1] != 0;
            message = messageLength == 0 ? "" : Encoding.UTF8.GetString(payload, offset + 6, messageLength);
            return true;
        }
    }
}
