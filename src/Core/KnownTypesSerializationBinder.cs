/*
 * Keeps two dictionaries in step, type to short name and name to type, so the serializer writes
 * known types under short names and resolves them back, while other types fall back to full
 * assembly and type names. The Set methods rebuild the maps through Clear, which creates the
 * dictionaries that the Add methods need, and both constructors go through Set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Core
{
	/// <summary>
    /// A <see cref="SerializationBinder"/> which maps known types to short names and back.
    /// </summary>
    public class KnownTypesSerializationBinder : SerializationBinder
    {
        /// <summary>
        /// By default the short name is Type.Name, so two known types with the same name in
        /// different namespaces collide.
        /// </summary>
        private static readonly Func<Type, string> DefaultTypeToName = type => type.Name;

        private IDictionary<string, Type> m_knownTypesByName;
        private IDictionary<Type, string> m_knownTypesByType;

        public KnownTypesSerializationBinder(IEnumerable<Type> knownTypes, Func<Type, string> typeToName = null)
        {
            SetKnownTypes(knownTypes, typeToName);
        }

        public KnownTypesSerializationBinder(IDictionary<string, Type> knownTypes)
        {
            SetKnownTypes(knownTypes);
        }

        public void SetKnownTypes(IEnumerable<Type> knownTypes, Func<Type, string> typeToName = null)
        {
            Clear();

            if (knownTypes != null)
            {
                AddKnownTypes(knownTypes, typeToName);
            }
        }

        public void AddKnownTypes(IEnumerable<Type> knownTypes, Func<Type, string> typeToName = null)
        {
            if (typeToName == null)
            {
                typeToName = DefaultTypeToName;
            }

            // Dictionary.Add throws ArgumentException on a duplicate type or name, and entries
            // added before the failure remain in place.
            foreach (var type in knownTypes)
            {
                var name = typeToName(type);
                m_knownTypesByType.Add(type, name);
                m_knownTypesByName.Add(name, type);
            }
        }

        public void SetKnownTypes(IDictionary<string, Type> knownTypes)
        {
            Clear();

            if (knownTypes != null)
            {
                AddKnownTypes(knownTypes);
            }
        }

        public void AddKnownTypes(IDictionary<string, Type> knownTypes)
        {
            foreach (var kv in knownTypes)
            {
                m_knownTypesByType.Add(kv.Value, kv.Key);
                m_knownTypesByName.Add(kv.Key, kv.Value);
            }
        }

        public IEnumerable<KeyValuePair<string, Type>> KnownTypes
        {
            get { return m_knownTypesByName; }
        }

        /// <summary>
        /// Creates new dictionaries rather than emptying the old ones, so a KnownTypes sequence
        /// obtained earlier still shows the old entries.
        /// </summary>
        public void Clear()
        {
            m_knownTypesByName = new Dictionary<string, Type>(StringComparer.Ordinal);
            m_knownTypesByType = new Dictionary<Type, string>();
        }

        public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            string name;
            // A known type is written with a null assembly name and its short name; any other type
            // keeps its assembly FullName and type FullName.
            if (m_knownTypesByType.TryGetValue(serializedType, out name))
            {
                assemblyName = null;
                typeName = name;
            }
            else
            {
                assemblyName = serializedType.Assembly.FullName;
                typeName = serializedType.FullName;
            }
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type;
            // Short names are matched ordinally; if none matches, a known type whose FullName
            // equals typeName is accepted, and an unknown name yields null.
            if (m_knownTypesByName.TryGetValue(typeName, out type))
            {
                return type;
            }

            foreach (var knownType in m_knownTypesByType.Keys)
            {
                if (string.Equals(knownType.FullName, typeName, StringComparison.Ordinal)
                    && MatchesAssembly(knownType, assemblyName))
                {
                    return knownType;
                }
            }

            return null;
        }

        private static bool MatchesAssembly(Type type, string assemblyName)
        {
            // A missing assembly name matches any assembly; otherwise only simple names are
            // compared, ignoring case, so a full display name with version and culture matches the
            // type's assembly whatever those parts say.
            if (string.IsNullOrEmpty(assemblyName))
            {
                return true;
            }

            return string.Equals(new AssemblyName(assemblyName).Name, type.Assembly.GetName().Name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
