/*
 * Maps integer ids to strings read once from an embedded resource of the executing assembly. The
 * first lookup runs StringLoader's static constructor, which assigns the resolver before Instance
 * because the loader's constructor needs it to name the resource; every later lookup reads the
 * resulting dictionary.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class StringTable
{
    public static string GetResourceString(int id)
    {
        return StringLoader.Instance.Find(id);
    }

    public static string DecodeXor(int key)
    {
        char[] chars = "$.\u0010\u000E9".ToCharArray();
        int index = chars.Length;
        while ((index = index - 1) >= 0)
        {
            // Each char is XORed with 116 and then with the key, walking from the last index down
            // to the first.
            chars[index] = (char)(chars[index] ^ 116 ^ key);
        }
        return new string(chars);
    }

    private sealed class StringLoader
    {
        private static readonly StringResolver resolver;

        public static readonly StringLoader Instance;

        private Dictionary<int, string> strings;

        static StringLoader()
        {
            resolver = new StringResolver(DecodeXor);
            Instance = new StringLoader();
        }

        private StringLoader()
        {
            Stream stream = StreamWrapper.mg(Assembly.GetExecutingAssembly().GetManifestResourceStream(resolver(0)));
            long length = stream.Length;
            BinaryReader reader = new BinaryReader(stream);
            strings = new Dictionary<int, string>();
            while (stream.Position < length)
            {
                // The key comes from the position before ReadString advances the stream; the first
                // string, at position 0, gets key 96 ^ 14268 = 14300. A repeated key would make
                // Add throw.
                strings.Add(((int)stream.Position + 96) ^ 14268, reader.ReadString());
            }
        }

        public string Find(int id)
        {
            // An id with no entry throws KeyNotFoundException.
            return strings[id];
        }
    }

    private delegate string StringResolver(int key);
}
