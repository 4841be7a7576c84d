/*
 * Calls ISetSelections or ISetSelections2 on a macro feature's data directly through its COM
 * vtable, passing a native array of interface pointers and a parallel int array of marks. Two
 * static switches choose the path: Form picks ISetSelections2 when 2 and ISetSelections otherwise;
 * PointerKind picks IUnknown pointers (1), IFace2 pointers for faces (2) or IDispatch pointers
 * otherwise. Every pointer and buffer acquired is released in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    internal static class MacroSelections
    {
        public static int Form = 1;
        public static int PointerKind = 0;

        public static void Set(MacroFeatureData data, IList<object> objects, IList<int> marks)
        {
            var slotSet1 = Marshal.GetComSlotForMethodInfo(typeof(IMacroFeatureData).GetMethod("ISetSelections"));
            // self is an IMacroFeatureData pointer carrying its own reference, released at the end
            // of the finally block.
            var self = Marshal.GetComInterfaceForObject(data, typeof(IMacroFeatureData));
            var items = new IntPtr[objects.Count];
            IntPtr pItems = IntPtr.Zero;
            IntPtr pMarks = IntPtr.Zero;
            try
            {
                for (var i = 0; i < items.Length; i++)
                {
                    // Each Get...ForObject call adds a reference that the finally loop releases;
                    // with PointerKind 2, objects other than Face2 still fall through to
                    // IDispatch.
                    items[i] = PointerKind == 1 ? Marshal.GetIUnknownForObject(objects[i])
                             : PointerKind == 2 && objects[i] is Face2 ? Marshal.GetComInterfaceForObject(objects[i], typeof(IFace2))
                             : Marshal.GetIDispatchForObject(objects[i]);
                }
                // Math.Max(1, …) keeps the allocation valid when there are no objects; the copy
                // then moves zero entries.
                pItems = Marshal.AllocCoTaskMem(IntPtr.Size * Math.Max(1, items.Length));
                Marshal.Copy(items, 0, pItems, items.Length);
                pMarks = Marshal.AllocCoTaskMem(4 * Math.Max(1, items.Length));
                // Four bytes per mark; marks must hold at least objects.Count entries, otherwise
                // Copy throws before the call.
                Marshal.Copy(marks.ToArray(), 0, pMarks, items.Length);

                // The first pointer-sized word of the interface is its vtable; slot times
                // IntPtr.Size gives the method's entry, e.g. slot 10 on 64-bit reads offset 80.
                var vtbl = Marshal.ReadIntPtr(self);
                int hr;
                if (Form == 2)
                {
                    var slotSet2 = Marshal.GetComSlotForMethodInfo(typeof(IMacroFeatureData).GetMethod("ISetSelections2"));
                    var c2 = Marshal.AllocCoTaskMem(IntPtr.Size * Math.Max(1, items.Length));
                    try
                    {
                        // The views array is filled with zero pointers, so no object is tied to a
                        // view.
                        Marshal.Copy(new IntPtr[items.Length], 0, c2, items.Length);
                        var set2 = (SetSelections2Fn)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(vtbl, slotSet2 * IntPtr.Size), typeof(SetSelections2Fn));
                        hr = set2(self, items.Length, pItems, pMarks, c2);
                    }
                    finally
                    {
                        Marshal.FreeCoTaskMem(c2);
                    }
                }
                else
                {
                    var set1 = (SetSelectionsFn)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(vtbl, slotSet1 * IntPtr.Size), typeof(SetSelectionsFn));
                    hr = set1(self, items.Length, pItems, pMarks);
                }
                // Only negative HRESULTs are failures; positive success codes pass without an
                // exception.
                if (hr < 0)
                    Marshal.ThrowExceptionForHR(hr);
            }
            finally
            {
                // Entries still zero, such as those after a failed conversion, are skipped, so
                // only references actually taken are released.
                foreach (var p in items)
                    if (p != IntPtr.Zero)
                        Marshal.Release(p);
                if (pItems != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pItems);
                if (pMarks != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pMarks);
                Marshal.Release(self);
            }
        }

        /// <summary>
        /// Each delegate mirrors the native method with the interface pointer as an explicit first
        /// argument, using the StdCall convention of COM methods.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SetSelections2Fn(IntPtr self, int count, IntPtr objects, IntPtr marks, IntPtr views);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SetSelectionsFn(IntPtr self, int count, IntPtr objects, IntPtr marks);
    }
}
