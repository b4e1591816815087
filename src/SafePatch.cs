/*
 * Applies Harmony patches one method at a time and builds field accessors that return null instead
 * of throwing. Apply scans a class's static methods and merges each one's Harmony attributes. It
 * resolves the target through Resolve and patches it with its own processor; a target that is
 * missing or throws is counted and reported through the warn delegate. FieldRef and StaticFieldRef
 * wrap AccessTools accessors and return null with a warning when a field is absent, so callers
 * must test for null.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace LanviLin
{
    // Applies each Harmony patch method of a class on its own: a target that cannot be found or patched
    // is logged and only that patch stays off, instead of failing the whole plugin at load.
    public static class SafePatch
    {
        public delegate void Logger(string message);

        /// <summary>
        /// Returns how many patch methods were left off, 0 when all applied; name, which defaults
        /// to the class name, prefixes every warning, and warn is called here without a null check.
        /// </summary>
        public static int Apply(Harmony harmony, Type patchClass, Logger warn, string name = null)
        {
            name = name ?? patchClass.Name;
            int lost = 0;
            // Private statics are included because patch methods such as those in Patches are
            // private; DeclaredOnly leaves out inherited methods.
            foreach (var method in patchClass.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var infos = HarmonyMethodExtensions.GetFromMethod(method);
                if (infos == null || infos.Count == 0) continue;
                // The method's attributes over its class's, which may name the shared target type.
                var attr = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(patchClass)).Merge(HarmonyMethod.Merge(infos));
                bool prefix = method.GetCustomAttribute<HarmonyPrefix>() != null;
                bool postfix = method.GetCustomAttribute<HarmonyPostfix>() != null;
                bool finalizer = method.GetCustomAttribute<HarmonyFinalizer>() != null;
                // A method with a target but no prefix, postfix or finalizer attribute is skipped
                // without being counted as lost.
                if (!(prefix || postfix || finalizer)) continue;
                string target = (attr.declaringType != null ? attr.declaringType.Name : "?") + "." + (attr.methodName ?? "?");
                try
                {
                    var original = Resolve(attr);
                    if (original == null)
                    {
                        lost++;
                        warn(name + ": " + target + " not found (game update?) - " + method.Name + " is OFF.");
                        continue;
                    }
                    // One processor per method, so a failure here leaves the patches applied by
                    // earlier passes of the loop in place.
                    var processor = harmony.CreateProcessor(original);
                    // The merged priority and before/after ordering are copied onto the patch
                    // built from the method itself.
                    var patch = new HarmonyMethod(method) { priority = attr.priority, before = attr.before, after = attr.after };
                    // A method carrying several of these attributes is added in each role on the
                    // same target.
                    if (prefix) processor.AddPrefix(patch);
                    if (postfix) processor.AddPostfix(patch);
                    if (finalizer) processor.AddFinalizer(patch);
                    processor.Patch();
                }
                catch (Exception e)
                {
                    lost++;
                    warn(name + ": " + target + " could not be patched (" + e.GetType().Name + ": " + e.Message + ") - " + method.Name + " is OFF.");
                }
            }
            return lost;
        }

        // Field accessors that log and return null (callers check) instead of throwing on a missing field.
        public static AccessTools.FieldRef<T, F> FieldRef<T, F>(string field, Logger warn)
        {
            // FieldRefAccess throws when the field is missing; that becomes a warning, if warn is
            // set, and a null result.
            try { return AccessTools.FieldRefAccess<T, F>(field); }
            catch (Exception e)
            {
                if (warn != null) warn(typeof(T).Name + "." + field + " not found (game update?): " + e.Message);
                return null;
            }
        }

        public static AccessTools.FieldRef<F> StaticFieldRef<F>(Type type, string field, Logger warn)
        {
            try
            {
                var f = AccessTools.Field(type, field);
                // AccessTools.Field reports a missing field as null rather than throwing, so that
                // case is checked here separately.
                if (f == null)
                {
                    if (warn != null) warn(type.Name + "." + field + " not found (game update?).");
                    return null;
                }
                return AccessTools.StaticFieldRefAccess<F>(f);
            }
            catch (Exception e)
            {
                if (warn != null) warn(type.Name + "." + field + ": " + e.Message);
                return null;
            }
        }

        // Finds the patch target by method type; a method named without argument types that matches
        // several overloads counts as not found.
        static MethodBase Resolve(HarmonyMethod info)
        {
            if (info.declaringType == null) return null;
            // An unset method type takes the enum's default value and ends in the ordinary-method
            // branch.
            switch (info.methodType.GetValueOrDefault())
            {
                case MethodType.Constructor:
                    // false selects an instance constructor, matched by the declared argument
                    // types.
                    return AccessTools.Constructor(info.declaringType, info.argumentTypes, false);
                case MethodType.StaticConstructor:
                    return AccessTools.Constructor(info.declaringType, null, true);
                case MethodType.Getter:
                    return info.methodName != null ? AccessTools.PropertyGetter(info.declaringType, info.methodName) : null;
                case MethodType.Setter:
                    return info.methodName != null ? AccessTools.PropertySetter(info.declaringType, info.methodName) : null;
                default:
                    if (info.methodName == null) return null;
                    if (info.argumentTypes != null) return AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes, null);
                    try { return AccessTools.Method(info.declaringType, info.methodName); }
                    catch (AmbiguousMatchException) { return null; }
            }
        }
    }
}
