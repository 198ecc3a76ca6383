/*
 * PacketReader and PacketWriter carry packets as raw bytes: numbers use BitConverter's machine
 * byte order, bools and small enums take one byte, and strings are a four-byte length followed by
 * UTF-8 bytes, so reads must follow the writer's order exactly.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;

public class PacketReader
{
	public byte[] Data;
	/// <summary>
	/// Next byte to read; each read advances it by the bytes it consumed.
	/// </summary>
	public int BufferIndex;
	public List<byte> NextBuffer = new List<byte>(1000);

	public int ReadInt()
	{
		int value = BitConverter.ToInt32(Data, BufferIndex);
		BufferIndex += 4;
		return value;
	}

	public uint ReadUInt()
	{
		uint value = BitConverter.ToUInt32(Data, BufferIndex);
		BufferIndex += 4;
		return value;
	}

	public void UnZip()
	{

	}

	public byte ReadByte()
	{
		return Data[BufferIndex++];
	}

	public PacketId ReadPacketId()
	{
		int value = BitConverter.ToInt32(Data, BufferIndex);
		BufferIndex += 4;
		return (PacketId)value;
	}

	public NetFunctionResultId ReadFunctionResultId()
	{
		return (NetFunctionResultId)Data[BufferIndex++];
	}

	public float ReadFloat()
	{
		float value = BitConverter.ToSingle(Data, BufferIndex);
		BufferIndex += 4;
		return value;
	}

	public bool ReadBool()
	{
		// Any nonzero byte reads as true.
		return Convert.ToBoolean(ReadByte());
	}

	public string ReadString()
	{
		int length = ReadInt();
		string value = System.Text.Encoding.UTF8.GetString(Data, BufferIndex, length);
		BufferIndex += length;
		return value;
	}
}

public class PacketWriter
{
	public List<byte> ByteBuffer =  new List<byte>(100000);
	PacketId mPacketId;

	public void Begin(PacketId id)
	{
		ByteBuffer.Clear();
		mPacketId = id;
	}

	public void Compress()
	{
	}

	/// <summary>
	/// Prepends the header, size then id, so call it once after all writes; the size includes the
	/// eight header bytes, so a 10-byte payload gives 18.
	/// </summary>
	public void End()
	{
		// Insert the size amt
		ByteBuffer.InsertRange(0, BitConverter.GetBytes(ByteBuffer.Count + 8));
		// Insert the id
		ByteBuffer.InsertRange(4, BitConverter.GetBytes((int)mPacketId));
	}

	public void Write(int value)
	{
		ByteBuffer.AddRange(BitConverter.GetBytes(value));
	}

	public void Write(bool value)
	{
		ByteBuffer.Add(value == true ? (byte)1 : (byte)0);
	}

	/// <summary>
	/// The byte cast keeps only the low eight bits, so enum values must stay below 256.
	/// </summary>
	public void Write(NetFunctionResultId value)
	{
		ByteBuffer.Add((byte)value);
	}

	public void Write(ChatMessageId value)
	{
		ByteBuffer.Add((byte)value);
	}

	public void Write(float value)
	{
		ByteBuffer.AddRange(BitConverter.GetBytes(value));
	}

	public void Write(uint value)
	{
		ByteBuffer.AddRange(BitConverter.GetBytes(value));
	}

	public void Write(ChatMessageId id, string message)
	{
		ByteBuffer.Add((byte)id);
		Write(message);
	}

	public void Write(byte b)
	{
		ByteBuffer.Add(b);
	}

	public void Write(string value)
	{
		byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
		ByteBuffer.AddRange(BitConverter.GetBytes(bytes.Length));
		ByteBuffer.AddRange(bytes);
	}
}
