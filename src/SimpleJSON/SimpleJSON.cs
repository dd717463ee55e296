/*
 * JSON text is parsed into a tree of nodes, which can be written back as compact text, indented
 * text or a tagged binary stream. JSONNode is the base class, and its members do nothing or return
 * empty defaults. JSONClass holds keyed children, JSONArray holds ordered children, and JSONData
 * holds every scalar as a string, so numbers and booleans are read back through AsInt and AsBool.
 * A recursive parser walks the text with a shared index and builds each container by calling Add
 * for every child it parses. Reading a missing key from a JSONClass returns a JSONLazyCreator,
 * which attaches a new object to its parent only when something is assigned through it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SimpleJSON
{
	public enum JSONBinaryTag
	{
		Array = 1,
		Class = 2,
		Value = 3,
	}

	public class JSONNode
	{
		public virtual JSONNode this[int aIndex] { get { return null; } set { } }
		public virtual JSONNode this[string aKey] { get { return null; } set { } }
		public virtual string Value { get { return ""; } }
		public virtual int Count { get { return 0; } }
		public virtual void Add(string aKey, JSONNode aItem) { }
		public virtual JSONNode Remove(string aKey) { return null; }
		public virtual JSONNode Remove(int aIndex) { return null; }
		public virtual JSONNode Remove(JSONNode aNode) { return null; }
		public virtual IEnumerable<JSONNode> Childs { get { yield break; } }
		public override string ToString() { return ""; }
		public virtual string ToString(string aPrefix) { return ""; }
		public virtual void Serialize(BinaryWriter aWriter) { }

		public int AsInt
		{
			// TryParse leaves 0 on failure, so a missing key (Value "") or non-numeric text reads
			// as 0.
			get { int result; int.TryParse(Value, out result); return result; }
		}

		public bool AsBool
		{
			// Anything other than "true" or "false", ignoring case, reads as false.
			get { bool result; bool.TryParse(Value, out result); return result; }
		}

		public JSONArray AsArray
		{
			// Returns null for objects and scalars.
			get { return this as JSONArray; }
		}

		/// <summary>
		/// Lets a plain string be assigned where a node is expected, e.g. node["k"] = "v".
		/// </summary>
		public static implicit operator JSONNode(string s)
		{
			return new JSONData(s);
		}

		public static string Escape(string aText)
		{
			StringBuilder result = new StringBuilder();
			foreach (char c in aText)
			{
				int i = "\\\"\b\f\n\r\t".IndexOf(c);
				if (i >= 0)
					result.Append('\\').Append("\\\"bfnrt"[i]);
				else if (c < ' ')
					result.Append("\\u").Append(((int)c).ToString("x4"));
				else
					result.Append(c);
			}
			return result.ToString();
		}

		public static JSONNode Parse(string aJSON)
		{
			int i = 0;
			return Parse(aJSON, ref i);
		}

		/// <summary>
		/// i is shared across the recursive calls and is left just past the value parsed. Text that
		/// ends before a value is complete throws IndexOutOfRangeException.
		/// </summary>
		private static JSONNode Parse(string aJSON, ref int i)
		{
			while (char.IsWhiteSpace(aJSON[i]))
				i++;
			char c = aJSON[i];
			if (c == '{' || c == '[')
			{
				JSONNode node = c == '{' ? (JSONNode)new JSONClass() : new JSONArray();
				for (i++; ; )
				{
					// Commas are skipped as plain separators, so repeated or missing commas are
					// accepted.
					while (char.IsWhiteSpace(aJSON[i]) || aJSON[i] == ',')
						i++;
					if (aJSON[i] == '}' || aJSON[i] == ']')
					{
						i++;
						return node;
					}
					string key = null;
					if (c == '{')
					{
						// The key is parsed like any value and only its text is kept, then the
						// parser jumps past the next colon.
						key = Parse(aJSON, ref i).Value;
						i = aJSON.IndexOf(':', i) + 1;
					}
					// For arrays the key is null, which JSONArray.Add ignores.
					node.Add(key, Parse(aJSON, ref i));
				}
			}
			if (c == '"')
			{
				StringBuilder result = new StringBuilder();
				while ((c = aJSON[++i]) != '"')
				{
					if (c == '\\')
					{
						c = aJSON[++i];
						if (c == 'u')
						{
							c = (char)Convert.ToInt32(aJSON.Substring(i + 1, 4), 16);
							i += 4;
						}
						else
							c = "\"\\/\b\f\n\r\t"["\"\\/bfnrt".IndexOf(c)];
					}
					result.Append(c);
				}
				i++;
				return new JSONData(result.ToString());
			}
			// Unquoted tokens such as numbers, true and null are read up to a delimiter and kept
			// as raw text, so null becomes the string "null".
			int start = i;
			while (i < aJSON.Length && ",:}] \t\r\n".IndexOf(aJSON[i]) < 0)
				i++;
			return new JSONData(aJSON.Substring(start, i - start));
		}
	}

	public class JSONArray : JSONNode, IEnumerable
	{
		private List<JSONNode> m_List = new List<JSONNode>();

		public override JSONNode this[int aIndex]
		{
			// An out-of-range index gives null instead of throwing. With no setter here, index
			// writes use the base setter, which does nothing.
			get { return aIndex < 0 || aIndex >= m_List.Count ? null : m_List[aIndex]; }
		}

		public override int Count
		{
			get { return m_List.Count; }
		}

		public override void Add(string aKey, JSONNode aItem)
		{
			m_List.Add(aItem);
		}

		public override IEnumerable<JSONNode> Childs
		{
			get { return m_List; }
		}

		public IEnumerator GetEnumerator()
		{
			return m_List.GetEnumerator();
		}

		public override string ToString()
		{
			// string.Join calls ToString on each child, giving compact nested output.
			return "[" + string.Join(", ", m_List) + "]";
		}

		public override string ToString(string aPrefix)
		{
			return "[ " + string.Join(", ", m_List.Select(N => "\n" + aPrefix + "   " + N.ToString(aPrefix + "   "))) + "\n" + aPrefix + "]";
		}

		public override void Serialize(BinaryWriter aWriter)
		{
			// Binary layout: tag byte, Int32 child count, then each child serialized recursively.
			aWriter.Write((byte)JSONBinaryTag.Array);
			aWriter.Write(m_List.Count);
			foreach (JSONNode N in m_List)
				N.Serialize(aWriter);
		}
	}

	public class JSONData : JSONNode
	{
		private string m_Data;

		public JSONData(string aData)
		{
			m_Data = aData;
		}

		public override string Value
		{
			get { return m_Data; }
		}

		public override string ToString()
		{
			return "\"" + Escape(m_Data) + "\"";
		}

		public override string ToString(string aPrefix)
		{
			return ToString();
		}

		public override void Serialize(BinaryWriter aWriter)
		{
			aWriter.Write((byte)JSONBinaryTag.Value);
			aWriter.Write(m_Data);
		}
	}

	/// <summary>
	/// Placeholder for a missing key that remembers its parent and key. Its Value is "" until an
	/// assignment makes it real.
	/// </summary>
	internal class JSONLazyCreator : JSONNode
	{
		private JSONNode m_Node;
		private string m_Key;
		private JSONClass m_Created;

		public JSONLazyCreator(JSONNode aNode, string aKey)
		{
			m_Node = aNode;
			m_Key = aKey;
		}

		public override JSONNode this[string aKey]
		{
			get { return new JSONLazyCreator(this, aKey); }
			set
			{
				// Example: with "a" missing, root["a"]["b"] = "x" makes a new JSONClass, stores it
				// in root under "a", then sets "b" on it. A chain of placeholders materializes
				// outward this way, and later assignments reuse m_Created.
				if (m_Created == null)
				{
					m_Created = new JSONClass();
					m_Node[m_Key] = m_Created;
				}
				m_Created[aKey] = value;
			}
		}
	}

	public class JSONClass : JSONNode, IEnumerable
	{
		private Dictionary<string,JSONNode> m_Dict = new Dictionary<string, JSONNode>();
		
		public override JSONNode this[string aKey]
		{
			get{ 
				if (m_Dict.ContainsKey(aKey))
					return m_Dict[aKey]; 
				else
                    return new JSONLazyCreator(this, aKey);
			}
			set{ 
				if (m_Dict.ContainsKey(aKey))
					m_Dict[aKey] = value; 
				else
					m_Dict.Add(aKey, value);
			}
		}
		
		public override JSONNode this[int aIndex]
		{ 
			get { 
				if (aIndex < 0 || aIndex >= m_Dict.Count)
					return null;
				// ElementAt walks the dictionary's enumeration order on every call, so index
				// access takes linear time.
				return m_Dict.ElementAt(aIndex).Value;
			}
			set {
				if (aIndex < 0 || aIndex >= m_Dict.Count)
					return;
				string key = m_Dict.ElementAt(aIndex).Key;
				m_Dict[key] = value;
			}
		}
		
		public override int Count
		{
			get { return m_Dict.Count; }
		}

        public override void Add(string aKey, JSONNode aItem)
        {
			// A duplicate key replaces the old value. A null or empty key gets a fresh Guid
			// string, so the item is still stored.
			if (!string.IsNullOrEmpty(aKey))
			{
				if (m_Dict.ContainsKey(aKey))
					m_Dict[aKey] = aItem;
				else
	            	m_Dict.Add(aKey, aItem);
			}
			else
            	m_Dict.Add(Guid.NewGuid().ToString(), aItem);
        }
		
		public override JSONNode Remove(string aKey)
		{
			if (!m_Dict.ContainsKey(aKey))
				return null;
			JSONNode tmp = m_Dict[aKey];
			m_Dict.Remove(aKey);
			return tmp;
		}
		
		public override JSONNode Remove(int aIndex)
		{
			if (aIndex < 0 || aIndex >= m_Dict.Count)
				return null;
			var item = m_Dict.ElementAt(aIndex);
			m_Dict.Remove(item.Key);
			return item.Value;
		}
		
		public override JSONNode Remove(JSONNode aNode)
		{
			try
			{
				// Matches by reference. First throws when nothing matches, and the catch turns
				// that into null.
				var item = m_Dict.Where(k => k.Value == aNode).First();
				m_Dict.Remove(item.Key);
				return aNode;
			}
			catch
			{
				return null;
			}
		}
		
		public override IEnumerable<JSONNode> Childs
		{ 
			get { 
				foreach(KeyValuePair<string, JSONNode> N in m_Dict)
					yield return N.Value; 
			}
		}
		
		public IEnumerator GetEnumerator()
		{
			foreach(KeyValuePair<string, JSONNode> N in m_Dict)
				yield return N;
		}
		
		public override string ToString()
		{
			string result = "{";
			foreach (KeyValuePair<string, JSONNode> N in m_Dict)
            {
				// result starts as "{" with length 1, so the separator is added only once an entry
				// has been written.
				if (result.Length > 2)
					result += ", ";
                result += "\"" + Escape(N.Key) + "\":" + N.Value.ToString();
            }
			result += "}";
            return result;
        }
		
		public override string ToString (string aPrefix)
		{
			string result = "{ ";
			foreach (KeyValuePair<string, JSONNode> N in m_Dict)
            {
				// The same idea as the compact form: "{ " has length 2, so the first entry gets no
				// comma.
				if (result.Length > 3)
					result += ", ";
                result += "\n" + aPrefix + "   ";
				result += "\"" + Escape(N.Key) + "\" : " + N.Value.ToString(aPrefix+"   ");
            }
			result += "\n" + aPrefix + "}";
            return result;
		}
		#region Serialization
		public override void Serialize (System.IO.BinaryWriter aWriter)
		{
			// Same layout as arrays, except each key string is written before its value.
			aWriter.Write((byte)JSONBinaryTag.Class);
			aWriter.Write(m_Dict.Count);
			foreach(string K in m_Dict.Keys)
			{
				aWriter.Write(K);
				m_Dict[K].Serialize(aWriter);
			}
		}
		#endregion
	}
	// End of JSONClass
	#region generic wrapper
	public static class JSON
	{
		public static JSONNode Parse(string aJSON)
		{
			return JSONNode.Parse(aJSON);
		}
	}
	#endregion generic wrapper
}
