/*
 * Helps write indented debug log lines and builds two debugging strings. An instance keeps an
 * indentation level, changed by Indent and DeIndent, and after each change rebuilds ActualPrefix
 * from the level times the spaces per level. Debug prepends that prefix to a message. DebugToLine
 * and CreateStackTrace are static and use no instance state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using log4net;
using System.Reflection;

namespace ZalleTor.U7.Base.Utility
{
    public class DebugSupport
    {
        /// <summary>
        /// These hold the width of one level and the current level; the level never drops below
        /// zero.
        /// </summary>
        private int indendationSpaces;
        private int actualIndendation;
        
        /// <summary>
        /// The prefix starts empty, matching level zero, because the constructor does not rebuild
        /// it.
        /// </summary>
        private string actualPrefix = "";
        public string ActualPrefix
        {
            get { return actualPrefix; }
        }

        
        /// <summary>
        /// Konstruktor, nastavit, kolik mezer má být v jednom odsazení
        /// </summary>
        /// <param name="indendationSpaces"></param>
        public DebugSupport(int indendationSpaces)
        {
            actualIndendation = 0;
            this.indendationSpaces = indendationSpaces;
        }

        /// <summary>
        /// Odsadit
        /// </summary>
        public void Indent()
        {
            actualIndendation++;
            onIndentChanged();
        }

        /// <summary>
        /// Zmenšit odsazení o jednu úroveň
        /// </summary>        
        public void DeIndent()
        {
            // The level is clamped at zero, so extra DeIndent calls change nothing, though the
            // prefix is still rebuilt.
            actualIndendation = Math.Max(actualIndendation - 1, 0);
            onIndentChanged();
        }

        /// <summary>
        /// Provede zapsáń do logovacího proudu, s automatickým odsazením, dle aktuálního nastavení
        /// </summary>
        public void Debug(ILog log, string message) 
        {
            log.Debug(actualPrefix + message);
        }

        public static string DebugToLine(IDictionary<Guid, Guid> dictionary)
        {
            StringBuilder sb = new StringBuilder();

            foreach (KeyValuePair<Guid, Guid> pair in dictionary)
            {
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }

                // Produces text such as "[k1 = v1], [k2 = v2]" in the dictionary's enumeration
                // order; an empty dictionary gives an empty string.
                sb.Append("[").Append(pair.Key).Append(" = ").Append(pair.Value).Append("]");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Prepocita prefix na zaklade aktualniho nastaveni
        /// </summary>
        private void onIndentChanged()
        {
            // With 4 spaces per level at level 2, the prefix is StringUtils.EmptyString(8).
            actualPrefix = StringUtils.EmptyString(actualIndendation * indendationSpaces);
        }

        public static string CreateStackTrace()
        {
            StringBuilder builder = new StringBuilder();

            System.Diagnostics.StackFrame[] stack = new System.Diagnostics.StackTrace().GetFrames();
            MethodBase method;

            foreach (System.Diagnostics.StackFrame frame in stack)
            {
                // vypisuji se pouze metody z vlastních jmenných prostorů ZalleTor
                method = frame.GetMethod();
                if (method.DeclaringType.FullName.StartsWith("ZalleTor"))
                {

                    // A newline goes before every entry, so a non-empty result starts with a line
                    // break; the list includes CreateStackTrace itself, since its own frame comes
                    // first.
                    builder.AppendLine();
                    builder.Append(method.DeclaringType.FullName).Append(".").Append(method.Name).Append("()");
                }
            }

            return builder.ToString();
        }
    }


}
