/*
 * Keeps an in-memory, size-capped list of GUI log entries that the rest of the program shares
 * through one static instance. Add stores an entry under a write lock, drops the oldest entry once
 * the cap is reached, and then raises ActualizedEvent. GetItems returns a snapshot copy taken
 * under a read lock, so callers can enumerate it without holding the lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZalleTor.App.CoreAPI;

namespace ZalleTor.App.Client.Runtime.Log {
    public class GuiLogCache {

        /// <summary>
        /// Raised after each Add, on the adding thread and after the lock is released; it carries
        /// no data, so handlers call GetItems to see the new entry.
        /// </summary>
        public event EventHandler ActualizedEvent;



        public static GuiLogCache Instance {
            get {
                return instance;
            }
        }

        /// <summary>
        /// privatni konstruktor (singleton)
        /// </summary>
        private GuiLogCache() {
        }

        /// <summary>
        /// Stamps the message with the local time and the source "Gui".
        /// </summary>
        public void AddGuiItem( string message, CoreAPI.Log.GuiLogCacheItem.Level type ) {
            Add( new CoreAPI.Log.GuiLogCacheItem( DateTime.Now, message, type, "Gui" ) );
        }

        public void Add( CoreAPI.Log.GuiLogCacheItem item ) {
            if ( Logger.Log.IsDebugEnabled ) {
                Logger.Log.DebugFormat( "LogCache.Add() spuštěno..." );
                Logger.Log.DebugFormat( "  item.Source = {0}", item.Source );
                Logger.Log.DebugFormat( "  item.Time = {0}", item.Time );
                Logger.Log.DebugFormat( "  item.Type = {0}", item.Type.ToString() );
                Logger.Log.DebugFormat( "  item.Message = {0}", item.Message );
            }

            locker.EnterWriteLock();
            try {
                // Keeps the list at no more than MaxItems entries: with 200 entries, index 0 (the
                // oldest) is removed before the append, so the count stays at 200.
                if ( items.Count == MaxItems ) {
                    items.RemoveAt( 0 );
                }
                items.Add( item );
            } finally {
                locker.ExitWriteLock();
            }
            if ( ActualizedEvent != null ) {
                if ( Logger.Log.IsDebugEnabled ) {
                    Logger.Log.DebugFormat( "LogCache.Add() propaguji změny posluchačům..." );
                }
                ActualizedEvent( this, new EventArgs() );
            }
            if ( Logger.Log.IsDebugEnabled ) {
                Logger.Log.DebugFormat( "LogCache.Add() hotovo." );
            }
        }

        public List<CoreAPI.Log.GuiLogCacheItem> GetItems() {
            if ( Logger.Log.IsDebugEnabled ) {
                Logger.Log.DebugFormat( "LogCache.GetItems() spuštěno..." );
            }

            List<CoreAPI.Log.GuiLogCacheItem> result = new List<CoreAPI.Log.GuiLogCacheItem>();
            locker.EnterReadLock();
            try {
                // Copies the item references into a new list, so later Adds do not change what the
                // caller holds.
                result.AddRange( items );
            } finally {
                locker.ExitReadLock();
            }

            if ( Logger.Log.IsDebugEnabled ) {
                Logger.Log.DebugFormat( "LogCache.GetItems() hotovo, result.Count = {0}", result.Count );
            }
            return result;
        }

        /// <summary>
        /// instance objektu (singleton)
        /// </summary>
        private static GuiLogCache instance = new GuiLogCache();

        public const int MaxItems = 200;
        private List<CoreAPI.Log.GuiLogCacheItem> items = new List<CoreAPI.Log.GuiLogCacheItem>();
        private ReaderWriterLockSlim locker = new ReaderWriterLockSlim();


    }
}
