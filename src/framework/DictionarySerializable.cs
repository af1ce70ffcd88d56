/*
 * A Dictionary subtype that adds no members of its own.
 */
using System.Collections.Generic;

namespace com.branovik.agent.framework
{
    public class DictionarySerializable<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}
