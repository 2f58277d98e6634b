/*
 * Queues deferred calls, by target object and member name, either in one unkeyed list or in
 * per-key lists held in a Hashtable, and runs them by reflection when Flush is called. Each entry
 * invokes a public method with its parameters or sets a property, passing the parameters as the
 * setter's arguments.
 */
using System;
using System.Collections.Generic;

namespace BelmeVan.Utils
{
    public class CallbackHelper
    {
        /// <summary>
        /// One pending call: the target, the member name looked up on the target's runtime type,
        /// and the arguments.
        /// </summary>
        private struct CallbackData
        {
            public object TargetObject;
            public string MemberName;
            public object[] Parameters;

            public CallbackData(object targetObject, string memberName, object[] parameters)
            {
                this.TargetObject = targetObject;
                this.MemberName = memberName;
                this.Parameters = parameters;
            }
        }

        private List<CallbackData> _data;
        private System.Collections.Hashtable _htCallbacks;

        public CallbackHelper()
        {
            _data = new List<CallbackData>();
            _htCallbacks = new System.Collections.Hashtable();
        }

        public void attachCallback(object targetObject, string memberName, object[] parameters)
        {
            _data.Add(new CallbackData(targetObject, memberName, parameters));
        }

        /// <summary>
        /// Entries sharing a key, compared by the Hashtable's Equals and GetHashCode, accumulate in
        /// one list in attach order; a null key throws from the Hashtable.
        /// </summary>
        public void attachCallback(object targetObject, string memberName, object[] parameters, object key)
        {
            List<CallbackData> cbs = null;
            if (_htCallbacks.ContainsKey(key))
            {
                cbs = _htCallbacks[key] as List<CallbackData>;
            }
            else
            {
                cbs = new List<CallbackData>();
                _htCallbacks[key] = cbs;
            }

            cbs.Add(new CallbackData(targetObject, memberName, parameters));
        }

        public void Flush()
        {
            Flush(_data, true);
        }

        public void Flush(object key)
        {
            // An unknown key yields null from the Hashtable, which the private Flush treats as
            // nothing to run.
            Flush(_htCallbacks[key] as List<CallbackData>, true);
        }

        private void Flush(List<CallbackData> cbs, bool clearStack)
        {
            if (cbs == null) return;
            foreach (CallbackData data in cbs)
            {
                if (data.TargetObject != null)
                {
                    Type t = data.TargetObject.GetType();
                    System.Reflection.MemberInfo[] mi = t.GetMember(data.MemberName);
                    // Names that match no public member, or several (such as an overloaded
                    // method), are skipped without error, as are null targets and members that are
                    // neither methods nor properties.
                    if (mi.Length == 1)
                    {
                        switch (mi[0].MemberType)
                        {
                            case System.Reflection.MemberTypes.Method:
                                t.InvokeMember(data.MemberName, System.Reflection.BindingFlags.InvokeMethod, null, data.TargetObject, data.Parameters);
                                break;
                            case System.Reflection.MemberTypes.Property:
                                t.InvokeMember(data.MemberName, System.Reflection.BindingFlags.SetProperty, null, data.TargetObject, data.Parameters);
                                break;
                        }
                    }
                }
            }

            if (clearStack)
            {
                // The list is emptied in place, so the key stays mapped to it and later
                // attachCallback calls with that key append to the same list.
                cbs.Clear();
                if (_htCallbacks.Contains(cbs))
                {
                    _htCallbacks.Remove(cbs);
                }
            }
        }
    }
}
