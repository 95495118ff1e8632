/*
 * Turns objects into compact binary XML bytes with DataContractSerializer and back again. Both
 * directions must use the same root type T and the same known types so that what is read matches
 * what was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace Central.Mobile.Main {

	public static class BinarySerializer {

		public static byte[] Serialize<T>(T obj, IEnumerable<Type> knownTypes = null) {
			var dcs = new DataContractSerializer(typeof(T), knownTypes ?? new Type[] {});

			var mStream = new MemoryStream();
			// The writer is disposed before ToArray so that all of its buffered output is flushed
			// into the stream.
			using (XmlDictionaryWriter writer = XmlDictionaryWriter.CreateBinaryWriter(mStream)) {
				dcs.WriteObject(writer, obj);
			}

			var serializedData = mStream.ToArray();
			Services.Log.Info(nameof(BinarySerializer), $"Serialized {serializedData.Length} bytes ({obj?.GetType().FullName ?? "null"})");

			return serializedData;
		}

		public static T Deserialize<T>(byte[] data, IEnumerable<Type> knownTypes = null) {
			var serializer = new DataContractSerializer(typeof(T), knownTypes ?? new Type[] { });
			using (var rs = new MemoryStream(data))
			using (var reader = XmlDictionaryReader.CreateBinaryReader(rs, XmlDictionaryReaderQuotas.Max)) {
				return (T) serializer.ReadObject(reader);
			}
		}

	}

}
