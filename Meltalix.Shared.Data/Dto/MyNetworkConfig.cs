/*
 * Analytics rule enums: trigger conditions, and rule types whose Display attribute carries the
 * user-facing label.
 */
using System.ComponentModel.DataAnnotations;

namespace Meltalix.Shared.Data.Dto
{
    public enum RuleTriggerCondition
    {
        None = 0,

        //LineCrossing, IntrusionDetection, DirectionAnalysis
        In = 4,
        /// <summary>
        /// Numbering is grouped, not by declaration order: In and Out are 4 and 5, the loitering
        /// values 1 to 3.
        /// </summary>
        Out = 5,

        //LoiteringDetection only
        InToOut = 1,
        OutToIn = 2,
        Both = 3
    }

    public enum SceneSearchRuleType
    {
        None = 0,

        [Display(Name = "Line Crossing Analysis")]
        Entry = 3,

        [Display(Name = "Intrusion Analysis")]
        Zone = 2,

        [Display(Name = "Direction Analysis")]
        CrossMultiLine = 1,

        [Display(Name = "Loitering Time Analysis")]
        CrossMultiZone = 4,
    }
}
