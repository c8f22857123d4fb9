// Stand-in for Photon's event serialization, used by the LoadBalancingClient stand-in (Photon can't be had here).
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Photon.Realtime;

// An event file holds the code, the sender's actor number and the content, each item with a type tag.
internal static class EventCodec
{
    private const byte NullTag = 0;
    private const byte StringTag = 1;
    private const byte IntTag = 2;
    private const byte FloatTag = 3;
    private const byte BoolTag = 4;
    private const byte ByteTag = 5;
    private const byte Vector3Tag = 6;
    private const byte ArrayTag = 7;

    public static byte[] Encode(byte code, int sender, object content)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(code);
            writer.Write(sender);
            WriteItem(writer, content);
        }
        return stream.ToArray();
    }

    public static void Decode(byte[] data, out byte code, out int sender, out object content)
    {
        using var stream = new MemoryStream(data);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        code = reader.ReadByte();
        sender = reader.ReadInt32();
        content = ReadItem(reader);
    }

    private static void WriteItem(BinaryWriter writer, object item)
    {
        switch (item)
        {
            case null:
                writer.Write(NullTag);
                break;
            case string s:
                writer.Write(StringTag);
                writer.Write(s);
                break;
            case int i:
                writer.Write(IntTag);
                writer.Write(i);
                break;
            case float f:
                writer.Write(FloatTag);
                writer.Write(f);
                break;
            case bool b:
                writer.Write(BoolTag);
                writer.Write(b);
                break;
            case byte by:
                writer.Write(ByteTag);
                writer.Write(by);
                break;
            case Vector3 v:
                writer.Write(Vector3Tag);
                writer.Write(v.x);
                writer.Write(v.y);
                writer.Write(v.z);
                break;
            case object[] array:
                writer.Write(ArrayTag);
                writer.Write(array.Length);
                foreach (object element in array)
                    WriteItem(writer, element);
                break;
            default:
                throw new NotSupportedException($"Event content of type {item.GetType().FullName} can't be sent.");
        }
    }

    private static object ReadItem(BinaryReader reader)
    {
        byte tag = reader.ReadByte();
        switch (tag)
        {
            case NullTag:
                return null;
            case StringTag:
                return reader.ReadString();
            case IntTag:
                return reader.ReadInt32();
            case FloatTag:
                return reader.ReadSingle();
            case BoolTag:
                return reader.ReadBoolean();
            case ByteTag:
                return reader.ReadByte();
            case Vector3Tag:
                float x = reader.ReadSingle();
                float y = reader.ReadSingle();
                float z = reader.ReadSingle();
                return new Vector3(x, y, z);
            case ArrayTag:
                var array = new object[reader.ReadInt32()];
                for (int i = 0; i < array.Length; i++)
                    array[i] = ReadItem(reader);
                return array;
            default:
                throw new InvalidDataException($"Unknown type tag {tag} in an event file.");
        }
    }
}
