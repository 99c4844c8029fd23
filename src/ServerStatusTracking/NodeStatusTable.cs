/*
 * Dictionary of node status entries keyed by machine name. It can hand out copies, either as a
 * plain IDictionary or as a typed dictionary, for callers that need them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Torrimex.Navsuite.ServerStatusTracking
{
    public class NodeStatusTable
    {
        public NodeStatusTable()
        {
            _NodeStatusTable = new Dictionary<String, NodeStatusRegisterEntry>();
        }

        /// <summary>
        /// Keys come from each entry's MachineName, not from the source dictionary's keys. Two
        /// entries with the same machine name make Dictionary.Add throw ArgumentException.
        /// </summary>
        public NodeStatusTable(IDictionary dictionary)
            : this()
        {
            foreach (NodeStatusRegisterEntry nodeStatusRegisterEntry in dictionary.Values)
            {
                _NodeStatusTable.Add(nodeStatusRegisterEntry.MachineName, nodeStatusRegisterEntry);
            }
        }

        public void Clear()
        {
            _NodeStatusTable.Clear();
        }

        /// <summary>
        /// Returns a new ListDictionary holding the same key/value pairs. Entries later added to or
        /// removed from this table do not show up in it.
        /// </summary>
        public IDictionary UntypedClone()
        {
            ListDictionary listDictionary =
                new ListDictionary();

            foreach (KeyValuePair<String, NodeStatusRegisterEntry> entry in _NodeStatusTable)
            {
                listDictionary.Add(entry.Key, entry.Value);
            }

            return
                listDictionary;
        }

        /// <summary>
        /// Same copy as UntypedClone, but returned as a typed Dictionary.
        /// </summary>
        public Dictionary<String, NodeStatusRegisterEntry> TypedClone()
        {
            Dictionary<String, NodeStatusRegisterEntry> typedClone =
                new Dictionary<string, NodeStatusRegisterEntry>();

            foreach (KeyValuePair<String, NodeStatusRegisterEntry> entry in _NodeStatusTable)
            {
                typedClone.Add(entry.Key, entry.Value);
            }

            return
                typedClone;
        }

        /// <summary>
        /// Array copy of the entries, in the dictionary's enumeration order.
        /// </summary>
        public NodeStatusRegisterEntry[] Values
        {
            get
            {
                NodeStatusRegisterEntry[] nodeStatusRegisterEntries =
                    new NodeStatusRegisterEntry[_NodeStatusTable.Count];

                _NodeStatusTable.Values.CopyTo(nodeStatusRegisterEntries, 0);

                return nodeStatusRegisterEntries;
            }
        }

        /// <summary>
        /// Reading an unknown key returns null instead of throwing, and assigning to any key either
        /// adds or replaces its entry.
        /// </summary>
        public NodeStatusRegisterEntry this[string key]
        {
            get
            {
                if (!_NodeStatusTable.ContainsKey(key))
                {
                    return null;
                }

                return _NodeStatusTable[key];
            }

            set
            {
                if (_NodeStatusTable.ContainsKey(key))
                {
                    _NodeStatusTable[key] = value;
                }

                else
                {
                    _NodeStatusTable.Add(key, value);
                }
            }
        }

        private Dictionary<String, NodeStatusRegisterEntry> _NodeStatusTable;
    }
}
