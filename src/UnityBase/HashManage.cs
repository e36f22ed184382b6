/*
 * A dictionary that can be serialized, with an insert that reports what it did and lookups that
 * accept null keys. Insert returns 0 for a null key, 1 when it adds the key, 2 when it replaces a
 * different value and 3 when the stored value already matches. GetValue and TryGValue answer a
 * null key with the default value.
 */
using UnityEngine;
using System.Collections.Generic;

namespace MobileBaseCommon.UnityBase
{
    /// <summary>
    /// 键值集合
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    /// <typeparam name="TValue"></typeparam>
    [System.Serializable]
    public class HashManage<TKey, TValue> : Dictionary<TKey, TValue>
    {
        //根据Key查找对应集合，如果存在则比较新传进来的值和原来的值是否相同，如果不相同则替换值，如果相同返回
        //如果集合中没有对应key，则添加
        public HashManage()
        {
        }

        /// <summary>
        /// Deserialization constructor, handing the saved data to the Dictionary base so the stored
        /// entries are restored.
        /// </summary>
        protected HashManage(System.Runtime.Serialization.SerializationInfo information, System.Runtime.Serialization.StreamingContext context)
            : base(information, context)
        {
        }

        /// <summary>
        /// """注册

        ///         :param key:对象唯一键值

        ///         :param value:对象本身

        ///         :return:
        ///         不存在Key注册返回：1
        ///         存在Key但是数据不一致：2
        ///         存在Key且数据一致：3
        /// """

        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public byte Insert(TKey key, TValue value)
        {
            // The null check runs before any base call, because Dictionary throws on a null key.
            if (key == null)
            {
                return 0x00;
            }
            else
            {
                TValue v;

                if (this.TryGetValue(key, out v))
                {
                    // object.Equals counts two nulls as equal and otherwise uses the stored
                    // value's own Equals, so storing 5 over 5 returns 3 and writes nothing.
                    if (!object.Equals(v, value))
                    {
                        this[key] = value;
                        return 0x02;
                    }
                    else
                    {
                        return 0x03;
                    }
                }
                else
                {
                    this.Add(key, value);
                    return 0x01;
                }
            }
        }

        /// <summary>
        /// """返回对象"""
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public TValue GetValue(TKey key)
        {
            if (key == null)
            {
                return default(TValue);
            }
            else
            {
                TValue v;

                if (this.TryGetValue(key, out v))
                {
                    return v;
                }

                // A missing key and a null key both give default here, so a stored default value
                // looks the same; TryGValue tells these cases apart.
                return default(TValue);
            }
        }

        public bool TryGValue(TKey key, out TValue value)
        {
            if (key == null)
            {
                value = default(TValue);
                return false;
            }

            return TryGetValue(key, out value);
        }
    }
}
