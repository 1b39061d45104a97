/*
 * Reads a text label attached to enum members through reflection, and wraps a list so several
 * threads can add, remove and read items under one reader/writer lock. Writes take the exclusive
 * lock, while Contains and GetList take the shared one. GetList hands out a copy, so callers can
 * iterate without holding the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Ixtevik.XitAssistant.Common
{
    /// <summary>
    /// Carries the label that GetEnumToName returns; for example BroadcastType.TD carries "TD".
    /// </summary>
    public class NameAttribute : Attribute
    {
        public string Name { get; set; }

        public NameAttribute(string name)
        {
            this.Name = name;
        }
    }

    public static class EnumExtensions
    {
        public static IEnumerable<TAttribute> GetApplied<TAttribute>(this Enum value) where TAttribute : Attribute
        {
            // Looks up the public static field whose name equals ToString. A value with no single
            // matching member, such as an undefined number or a flag combination, gives a null
            // field and a NullReferenceException here.
            return value.GetType().GetField(value.ToString()).GetCustomAttributes(false).OfType<TAttribute>();
        }

        public static string GetEnumToName(this Enum value)
        {
            string result = string.Empty;

            var attributes = value.GetApplied<NameAttribute>();

            // Members without a Name attribute, such as every RankingType value, fall through and
            // yield an empty string.
            if (attributes.Count() > 0)
            {
                result = attributes.First().Name;
            }

            return result;
        }
    }

    public class ThreadSafeList<T>
    {
        private List<T> mList;
        /// <summary>
        /// A default ReaderWriterLockSlim forbids recursion, so no method here may call another
        /// locking method of the same instance while it holds the lock.
        /// </summary>
        private ReaderWriterLockSlim mLocker = new ReaderWriterLockSlim();

        public ThreadSafeList()
        {
            mList = new List<T>();
        }

        public ThreadSafeList(IEnumerable<T> list)
        {
            // Copies the source, so later changes to it do not reach this list.
            mList = list.ToList();
        }

        public void Add(T item)
        {
            mLocker.EnterWriteLock();
            try
            {
                mList.Add(item);
            }
            finally
            {
                mLocker.ExitWriteLock();
            }
        }

        public void AddRange(IEnumerable<T> items)
        {
            mLocker.EnterWriteLock();
            try
            {
                mList.AddRange(items);
            }
            finally
            {
                mLocker.ExitWriteLock();
            }
        }

        public void Clear()
        {
            this.mLocker.EnterWriteLock();
            try
            {
                mList.Clear();
            }
            finally
            {
                mLocker.ExitWriteLock();
            }
        }

        public void Remove(T item)
        {
            this.mLocker.EnterWriteLock();
            try
            {
                this.mList.Remove(item);
            }
            finally
            {
                this.mLocker.ExitWriteLock();
            }
        }

        public void RemoveAt(int index)
        {
            this.mLocker.EnterWriteLock();
            try
            {
                this.mList.RemoveAt(index);
            }
            finally
            {
                this.mLocker.ExitWriteLock();
            }
        }

        public bool Contains(T item)
        {
            mLocker.EnterReadLock();
            try
            {
                return mList.Contains(item);
            }
            finally
            {
                mLocker.ExitReadLock();
            }
        }

        public List<T> GetList()
        {
            mLocker.EnterReadLock();
            try
            {
                // The copy is taken under the read lock; changes made to it do not affect the
                // stored list.
                return this.mList.ToList();
            }
            finally
            {
                mLocker.ExitReadLock();
            }
        }
    }
}
