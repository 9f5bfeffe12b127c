/*
 * Pools AutoFree scopes, which collect the native argument structs made through Convert and Add
 * and free them all together in Dispose. AutoFreeManager hands out a pooled AutoFree or makes a
 * new one. A disposed AutoFree pushes itself back, so one instance is reused across calls. Both
 * stack operations run under a lock on the stack.
 */
using QualeDex;
using QualeDex.SimpleHLFacade;
using System;
using System.Collections.Generic;
using System.Text;
using System.Security;
using System.Diagnostics.CodeAnalysis;

namespace Zenlavo.Facade
{
    public class AutoFreeManager
    {
        public AutoFree Get()
        {
			lock (this.Items)
			{
				// An empty pool creates a new instance bound to this manager, so Get never returns
				// null.
				if (this.Items.Count == 0)
					this.Items.Push(new AutoFree(this));
				return this.Items.Pop();
			}
        }

        public void ItemDisposed(AutoFree autoFree)
        {
			lock (this.Items)
			{
				this.Items.Push(autoFree);
			}
        }

        protected Stack<AutoFree> Items = new Stack<AutoFree>();
    }

    public class AutoFree : IDisposable
    {
        public AutoFreeManager Manager { get; protected set; }
        protected List<IDisposable> Items = new List<IDisposable>();

        public AutoFree(AutoFreeManager manager = null)
        {
            this.Manager = manager;
        }

        public tres_wstring_t Convert(String str)
        {
            var result = str.Convert();
            this.Items.Add(result);
            return result;
        }

		public tres_passwordstring_t Convert(SecureString str)
        {
            var result = str.Convert();
            this.Items.Add(result);
            return result;
        }

        public tres_wstring_array_t Convert(String[] strArray)
        {
            var result = strArray.Convert();
            this.Items.Add(result);
            return result;
        }

        public tres_bytearray_t Convert(Byte[] data)
        {
            var result = data.Convert();
            this.Items.Add(result);
            return result;
        }

        public T Add<T>(T item) where T : IDisposable
        {
            this.Items.Add(item);
            return item;
        }

        public void Dispose()
        {
            foreach (var item in this.Items)
                item.Dispose();
            this.Items.Clear();
            // Items is cleared before the instance returns to the pool, so reuse never frees the
            // previous call's structs again. An AutoFree with no manager is simply discarded.
            if (this.Manager != null)
                this.Manager.ItemDisposed(this);
        }
    }

}
