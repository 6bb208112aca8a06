/*
 * Evaluates access to the vault entrance keypad in the static TryEvaluateAccess, which callers
 * invoke with a VMAD and world of their own. The instance entry points each log one error on their
 * first call and do nothing else. Access is granted for a correct entered code, checked by
 * W05Vault79CaveCode, or when the actor has read either of two note forms named in this script's
 * authored properties.
 */
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class W05_Vaut79EntranceKeypadScript : ScriptBase
    {
        /// <summary>
        /// These are static once-only log flags, shared by every instance of this class.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        /// <summary>
        /// Decides keypad access for the actor: granted when the entered code matches or the
        /// actor has read one of the code notes authored on this script's properties.
        /// Returns false when the actor or the script's properties are missing.
        /// </summary>
        public static bool TryEvaluateAccess(Actor actor, VMAD vmad, WorldStateService world, uint enteredCode, out bool access)
        {
            // Setting access to false first means every early return leaves it denied.
            access = false;

            // Read one authored Form property off the running script's VM properties.
            var script = vmad?.Scripts?.FirstOrDefault(s => s.Scriptname == nameof(W05_Vaut79EntranceKeypadScript));
            // The local function is defined before the null check but only called after it, so
            // script is non-null when it runs. A missing property, data or object yields 0.
            uint FormProp(string name) => script.Properties.FirstOrDefault(p => p.Propertyname == name)?.Data?.ObjectData?.FormID ?? 0;
            if (actor == null || script?.Properties == null)
            {
                return false;
            }

            uint noteFormId = FormProp("W05_MQR_Vault79CodeNote");
            uint noteBackupFormId = FormProp("W05_MQR_Vault79CodeBackupNote");

            // A zero form id is never looked up, so an unset note property cannot grant access;
            // either note alone is enough.
            bool readNote = (noteFormId != 0 && actor.ReadBooks.Contains(noteFormId))
                         || (noteBackupFormId != 0 && actor.ReadBooks.Contains(noteBackupFormId));

            bool typedCorrect = W05Vault79CaveCode.Matches(enteredCode);

            // For example, an actor who types a wrong code but has read only the backup note still
            // gets access true.
            access = typedCorrect || readNote;
            Logging.Write(LogLevel.Info,
                "Vault79 keypad access for {0}: {1} (typed-correct {2}, read-note {3}; entered {4})",
                actor.EntityId.ToHex(), access, typedCorrect, readNote, enteredCode);
            // True here means the check ran, whatever access holds; false is returned only for a
            // missing actor or property list.
            return true;
        }

        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Error, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Error, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Error, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Error, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        public override void Dispose()
        {
        }

        public W05_Vaut79EntranceKeypadScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
