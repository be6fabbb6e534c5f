/*
 * Provides three enumerator classes whose Next, Reset, Skip, Clone and GetCount methods follow the
 * COM IEnumXXX calling shape: each returns an HRESULT int, and Next fills a caller-supplied array
 * plus a fetched count. The first walks any IEnumerable through a live .NET enumerator. The second
 * walks an array by index and can clone itself. The third hands out a single item once. The nested
 * classes share only the HRESULT constants declared at the end of the outer class.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ObraVik
{
    [ComVisible(true)]
    public class ComHelperBase
    {
        /// <summary>
        /// Keeps mEnumerator one step ahead. Reset calls MoveNext straight away, so Current already
        /// holds the item the next Next call will hand out.
        /// </summary>
        public class Enumerator<_ObjIface, _ObjType> where _ObjType : _ObjIface
        {
            public int Next(uint celt, _ObjIface[] available, ref uint fetched)
            {
                fetched = 0;
                for (uint i = 0; i < celt; i++)
                {
                    // A null Current ends the enumeration, so a null element inside the collection
                    // stops Next there, just as running out of items does.
                    if (mEnumerator.Current == null)
                        break;
                    available[i] = (_ObjIface)(object)mEnumerator.Current;
                    ++fetched;
                    if (!mEnumerator.MoveNext())
                        break;
                }
                // Any nonzero count gives S_OK. Asking for 3 with 2 items left sets fetched to 2
                // and still returns S_OK.
                return (fetched == 0) ? S_FALSE : S_OK;
            }
            public int Reset()
            {
                mEnumerator = mCollection.GetEnumerator();
                mEnumerator.MoveNext();
                return S_OK;
            }
            public int Skip(uint celt)
            {
                // Returns S_FALSE as soon as MoveNext reports the end, and the enumerator stays
                // there.
                for (uint i = 0; i < celt; i++)
                    if (!mEnumerator.MoveNext())
                        return S_FALSE;
                return S_OK;
            }

            public Enumerator(IEnumerable<_ObjType> vars)
            {
                mCollection = vars;
                Reset();
            }

            private IEnumerable<_ObjType> mCollection;
            private IEnumerator<_ObjType> mEnumerator;  //will always point to the next valid item
        }

        /// <summary>
        /// Enumerates the public Items array, which must be assigned before any method that reads
        /// it; mCurrentIndex is the next slot to hand out.
        /// </summary>
        public class Enumerator<_ObjIface, _ObjType, _ClonedIface> where _ObjType : _ObjIface where _ClonedIface : class
        {
            public int Next(uint celt, _ObjIface[] available, ref uint fetched)
            {
                fetched = 0;
                for (uint i = 0; i < celt; i++)
                {
                    if (mCurrentIndex >= Items.Length)
                        break;
                    available[i] = (_ObjIface)(object)Items[mCurrentIndex++];
                    ++fetched;
                }
                return (fetched == 0) ? S_FALSE : S_OK;
            }
            public int Reset()
            {
                mCurrentIndex = 0;
                return S_OK;
            }
            public int Skip(uint celt)
            {
                // There is no bounds check here. An index past the end makes later Next calls
                // fetch nothing and return S_FALSE.
                mCurrentIndex += (int)celt;
                return S_OK;
            }
            public int Clone(out _ClonedIface prop)
            {
                // The clone copies the array, so advancing or resetting it does not affect this
                // enumerator.
                // MemberwiseClone keeps the caller's enumerator class, which implements _ClonedIface.
                var clone = (Enumerator<_ObjIface, _ObjType, _ClonedIface>)MemberwiseClone();
                clone.Items = (_ObjType[])Items.Clone();
                prop = clone as _ClonedIface;
                return S_OK;
            }
            public int GetCount(out uint count)
            {
                // Reports the total array length, not the number of items still ahead of
                // mCurrentIndex.
                count = (uint)Items.Length; //Should be no point in time when Array equals null
                return S_OK;
            }

            public _ObjType[] Items;
            private int mCurrentIndex = 0;
        }

        /// <summary>
        /// Enumerates exactly one item; mItemReturned records whether it has been handed out or
        /// skipped.
        /// </summary>
        public class BaseEnumerator<_ObjIface, _ClonedInterface> where _ObjIface : class where _ClonedInterface : class
        {
            /// <summary>
            /// Yields Item once; later calls return S_FALSE until Reset.
            /// </summary>
            public int Next(uint celt, _ObjIface[] available, ref uint fetched)
            {
                // A celt of zero gets S_FALSE without consuming the item.
                if (mItemReturned || celt == 0)
                {
                    fetched = 0;
                    return S_FALSE;
                }
                fetched = 1;
                mItemReturned = true;
                available[0] = Item;
                return S_OK;
            }
            public int Reset()
            {
                mItemReturned = false;
                return S_OK;
            }
            public int Skip(uint celt)
            {
                // Any celt, including zero, consumes the single item.
                if (mItemReturned)
                    return S_FALSE;
                mItemReturned = true;
                return S_OK;
            }
            public int Clone(out _ClonedInterface prop)
            {
                // The shallow copy carries over mItemReturned, so a clone of a spent enumerator
                // stays spent until Reset.
                prop = MemberwiseClone() as _ClonedInterface;
                return S_OK;
            }
            public int GetCount(out uint count)
            {
                count = 1; //Should be no point in time when Item equals null
                return S_OK;
            }

            private bool mItemReturned = false;
            public _ObjIface Item;
        }

        /// <summary>
        /// These are the standard COM HRESULT values; S_FALSE signals that fewer items, or none,
        /// were produced, without being an error.
        /// </summary>
        internal const int S_OK = 0;
        internal const int S_FALSE = 1;
        internal const int E_FAIL = -2147467259;
        internal const int E_NOTIMPL = -2147467263;
    }
}
