/*
 * Builds an ExceptionRecord from an exception, sends it to a logger and returns the record's new
 * GUID string. Categories, layers and systems come from custom attributes found by reflection.
 * CategoryAttribute is read from the assemblies, declaring types and methods of each stack frame
 * and from the exception type. LayerAttribute and SystemAttribute are read only from frame
 * assemblies. Caller tags are appended after the categories. The logger comes from a factory in
 * one static field, which the static constructor sets to WcfExceptionLoggerFactory; a replacement
 * passed to InitializeExceptionLoggerFactory affects only Record calls made after it is installed.
 */
using System;
using Leap.Diagnostics;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Leap.Diagnostics
{
    public static class ExceptionWriter
    {
        static ExceptionWriter()
        {
            // Default exception logger factory is Wcf.
            m_exceptionLoggerFactory = new WcfExceptionLoggerFactory();
        }

        /// <summary>
        /// Shared by every Record call in the process, and each call asks it for a fresh logger.
        /// </summary>
        private static IExceptionLoggerFactory m_exceptionLoggerFactory;

        public static void InitializeExceptionLoggerFactory(IExceptionLoggerFactory factory)
        {
            m_exceptionLoggerFactory = factory;
        }

        public static string Record(string message, string machineName, string stackTrace, string[] categories, string[] layers, string[] systems, Exception ex, string[] tags)
        {
            ExceptionRecord record = ToExceptionRecord(message, machineName, stackTrace, categories, layers, systems, ex, tags);

            // A logger is created and disposed for each record, so nothing stays open between
            // calls.
            using (IExceptionLogger exceptionLogger = m_exceptionLoggerFactory.Create())
            {
                exceptionLogger.Record(record);
            }

            // The GUID is created in ToExceptionRecord and lets callers refer to the logged entry.
            return record.Guid;
        }

        public static string Record(string message, string machineName, string stackTrace, string[] categories, string[] layers, string[] systems, Exception ex)
        {
            return Record(message, machineName, stackTrace, categories, layers, systems, ex, null);
        }

        public static string Record(Exception ex, string message, string reference)
        {
            Stack<string> categories = new Stack<string>();
            Stack<string> layers = new Stack<string>();
            Stack<string> systems = new Stack<string>();
            GetCategories(ex, categories);
            GetLayers(ex, layers);
            GetSystems(ex, systems);
            // This overload passes GetStackTrace(ex).ToString(), the frame list of the outer
            // exception only. The other overloads pass the inner-first text built by
            // GetStackTraceLiteral.
            return Record(message, Environment.MachineName, GetStackTrace(ex).ToString(), categories.ToArray(), layers.ToArray(), systems.ToArray(), ex);
        }

        public static string Record(Exception ex, string message, string[] tags)
        {
            Stack<string> categories = new Stack<string>();
            Stack<string> layers = new Stack<string>();
            Stack<string> systems = new Stack<string>();
            
            GetCategories(ex, categories);
            GetLayers(ex, layers);
            GetSystems(ex, systems);

            // Stack.ToArray returns items in pop order, so each array lists the last-pushed value
            // first. For categories, this puts exception-type values before method, class and
            // assembly ones.
            return Record(message, Environment.MachineName, GetStackTraceLiteral(ex), categories.ToArray(), layers.ToArray(), systems.ToArray(), ex, tags);
        }

        public static string Record(Exception ex, string message)
        {
            // An empty tags array adds nothing beyond the attribute categories.
            return Record(ex, message, new string[0]);
        }


        public static string Record(Exception ex, string[] tags)
        {
            return Record(ex, ex.Message, tags);
        }

        public static string Record(Exception ex)
        {
            return Record(ex, ex.Message);
        }

        public static ExceptionRecord ToExceptionRecord(string message, string machineName, string stackTrace, string[] categories, string[] layers, string[] systems, Exception ex, string[] tags)
        {
            int tagsLength = 0;
            if (tags != null)
                tagsLength = tags.Length;

            // Capacity covers the categories plus the tags, and a null tags array counts as zero.
            // For example, categories {"Data"} and tags {"Websites", "/home"} give {"Data",
            // "Websites", "/home"}.
            List<string> categoriesWithTags = new List<string>(categories.Length + tagsLength);
            categoriesWithTags.AddRange(categories);
            if (tags != null)
                categoriesWithTags.AddRange(tags);

            // The timestamp is local time from DateTime.Now. The serialized exception is null if
            // serialization failed. Every record gets a fresh GUID.
            return new ExceptionRecord(DateTime.Now, message, stackTrace, layers, systems, ExceptionSerializer.Serialize(ex), machineName, categoriesWithTags.ToArray(), Guid.NewGuid().ToString());
        }

        public static ExceptionRecord ToExceptionRecord(string message, string machineName, string stackTrace, string[] categories, string[] layers, string[] systems, Exception ex)
        {
            return ToExceptionRecord(message, machineName, stackTrace, categories, layers, systems, ex, null);
        }

        public static ExceptionRecord ToExceptionRecord(Exception ex, string message)
        {
            Stack<string> categories = new Stack<string>();
            Stack<string> layers = new Stack<string>();
            Stack<string> systems = new Stack<string>();
            GetCategories(ex, categories);
            GetLayers(ex, layers);
            GetSystems(ex, systems);
            return ToExceptionRecord(message, Environment.MachineName, GetStackTraceLiteral(ex), categories.ToArray(), layers.ToArray(), systems.ToArray(), ex);
        }

        public static ExceptionRecord ToExceptionRecord(Exception ex)
        {
            return ToExceptionRecord(ex, ex.Message);
        }

        private static void GetCategories(Exception ex, Stack<string> categories)
        {
            // The order of these calls fixes the stack order: assembly values are pushed first and
            // exception-type values last.
            GetAssemblyAttributes<CategoryAttribute>(ex, categories);
            GetClassAttributes<CategoryAttribute>(ex, categories);
            GetMethodAttributes<CategoryAttribute>(ex, categories);
            GetExceptionAttributes<CategoryAttribute>(ex, categories);
        }

        private static void GetLayers(Exception ex, Stack<string> layers)
        {
            GetAssemblyAttributes<LayerAttribute>(ex, layers);
        }

        private static void GetSystems(Exception ex, Stack<string> systems)
        {
            GetAssemblyAttributes<SystemAttribute>(ex, systems);
        }

        private static void GetExceptionAttributes<TAttribute>(Exception ex, Stack<string> results)
        {
            object[] attributes = ex.GetType().GetCustomAttributes(typeof(TAttribute), true);
            foreach (TAttribute a in attributes)
            {
                // A value is skipped only when it equals the current top, so only adjacent
                // duplicates are removed. Pushes of X, X, Y, X leave X, Y, X.
                if (results.Count == 0 || results.Peek() != a.ToString())
                    results.Push(a.ToString());
            }
        }

        private static void GetAssemblyAttributes<TAttribute>(Exception ex, Stack<string> results)
        {
            StackFrame[] frames = GetStackFrames(ex);
            foreach (StackFrame sf in frames)
            {
                // Frames whose method has no declaring type are skipped.
                if (sf.GetMethod().DeclaringType != null)
                {
                    System.Reflection.Assembly assembly = sf.GetMethod().DeclaringType.Assembly;

                    // For an assembly built by ASP.NET, attributes are read instead from the first
                    // loaded assembly whose name starts with App_Code. If no such assembly is
                    // loaded, the generated assembly itself is used.
                    if (IsAspNetGeneratedCode(assembly))
                    {
                        System.Reflection.Assembly[] domainAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                        foreach (System.Reflection.Assembly possibleAspNetAssembly in domainAssemblies)
                        {
                            if (possibleAspNetAssembly.FullName.StartsWith("App_Code"))
                            {
                                assembly = possibleAspNetAssembly;
                                break;
                            }
                        }
                    }

                    object[] attributes = assembly.GetCustomAttributes(typeof(TAttribute), true);
                    foreach (TAttribute a in attributes)
                    {
                        if (results.Count == 0 || results.Peek() != a.ToString())
                            results.Push(a.ToString());
                    }
                }
            }
        }

        private static bool IsAspNetGeneratedCode(System.Reflection.Assembly assembly)
        {
            object[] attributes = assembly.GetCustomAttributes(true);

            foreach (object attribute in attributes)
            {
                if (attribute is System.CodeDom.Compiler.GeneratedCodeAttribute)
                {
                    // Only the first GeneratedCodeAttribute found decides. If it comes from
                    // another tool, the method returns false without looking at the rest.
                    return ((System.CodeDom.Compiler.GeneratedCodeAttribute)attribute).Tool == "ASP.NET";
                }
                
            }

            return false;
        }

        private static void GetClassAttributes<TAttribute>(Exception ex, Stack<string> results)
        {
            StackFrame[] frames = GetStackFrames(ex);
            foreach (StackFrame sf in frames)
            {
                if (sf.GetMethod().DeclaringType != null)
                {
                    object[] attributes = sf.GetMethod().DeclaringType.GetCustomAttributes(typeof(TAttribute), true);
                    foreach (TAttribute a in attributes)
                    {
                        if (results.Count == 0 || results.Peek() != a.ToString())
                            results.Push(a.ToString());
                    }
                }
            }
        }

        private static void GetMethodAttributes<TAttribute>(Exception ex, Stack<string> results)
        {
            StackFrame[] frames = GetStackFrames(ex);
            foreach (StackFrame sf in frames)
            {
                if (sf.GetMethod().DeclaringType != null)
                {
                    object[] attributes = sf.GetMethod().GetCustomAttributes(typeof(TAttribute), true);
                    foreach (TAttribute a in attributes)
                    {
                        // Method attributes are pushed without the adjacent-duplicate check, so a
                        // category repeated on consecutive frames appears each time.
                        results.Push(a.ToString());
                    }
                }
            }
        }

        private static StackFrame[] GetStackFrames(Exception ex)
        {
            return GetStackTrace(ex).GetFrames();
        }

        private static StackTrace GetStackTrace(Exception ex)
        {
            // An exception that was never thrown has no frames. In that case the current call
            // stack is used instead, and it includes these writer methods.
            StackTrace trace = new StackTrace(ex);
            if (trace.GetFrames() == null)
                trace = new StackTrace();
            return trace;
        }

        private static string GetStackTraceLiteral(Exception ex)
        {
            StackTrace trace = new StackTrace(ex);
            StringBuilder builder = new StringBuilder();

            // Without frames, the current call stack is returned as text in place of the exception
            // chain.
            if (trace.GetFrames() == null)
                return new StackTrace().ToString();
            
            AppendStackTrace(builder, ex);

            return builder.ToString();
        }

        private static void AppendStackTrace(StringBuilder sb, Exception ex)
        {
            if (ex == null)
                return;

            // Recurse into the inner exception first in case there
            // are layers of wrapper exceptions. Stack trace starting
            // from root cause is more useful for debugging.
            AppendStackTrace(sb, ex.InnerException);

            // Each exception adds a blank line, its message in brackets, another blank line and
            // its stack trace. For an outer exception wrapping an inner one, the inner block comes
            // first and the outer block follows.
            sb.Append("\n\n[");
            sb.Append(ex.Message);
            sb.Append("]\n");
            sb.Append('\n');
            sb.Append(ex.StackTrace);
        }
    }
}
