/*
 * Supplies message texts for authentication errors by enum key, through one lazily created shared
 * instance. Because GetString is virtual and the Instance setter takes any object, a subclass can
 * replace the texts for all callers. Setting Instance to null makes the next read create a fresh
 * default instance, and any key without a case gets a fallback text.
 */
using System.Resources;

using ZalleTor.U7.Base.Services;

namespace ZalleTor.U7.Base.Authentization
{
    public class BaseLocalizator
    {

        public enum BaseStrings
        {
            /// <summary>
            /// Numbering starts at 1, so the enum's default value of zero has no case and falls to
            /// the default branch.
            /// </summary>
            AuthentizerConstructorNullArgs = 1,
            AuthentizerAuthenticateNullLogin,
            AuthentizerAuthenticateBadPassword
        }
  
        private static BaseLocalizator instance = null;

        public static BaseLocalizator Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new BaseLocalizator();
                }

                return instance;
            }
            set
            {
                instance = value;
            }
        }

        public virtual string GetString(BaseStrings wantedString)
        {
            switch (wantedString)
            {
                case BaseStrings.AuthentizerConstructorNullArgs:
                    return "Oba poskytovatelé musí být nastaveny!";
                case BaseStrings.AuthentizerAuthenticateNullLogin:
                    return "Uživatelské jméno a heslo musí být zadáno!";
                case BaseStrings.AuthentizerAuthenticateBadPassword:
                    return "Bylo zadáno špatné uživatelské jméno nebo heslo!";
               

                default:
                    return "Neznámý řetězec";

            }
        }
    }
}
