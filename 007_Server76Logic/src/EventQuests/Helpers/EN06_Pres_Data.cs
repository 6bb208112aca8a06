/*
 * Supplies fixed lists of uint identifiers, grouped by place, for ballots, for three tiers of
 * sound markers and for vote counters. The class has no fields, and each method builds and returns
 * a new List<uint> on every call. Callers can therefore call the methods in any order, and they
 * can add to, remove from or reorder a returned list without changing what later calls return.
 * Entries keep the order they are written in here, and nothing sorts them.
 */
using System.Collections.Generic;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers.PublicEvents;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Services.ServiceClasses;
namespace Server76.Logic.EventQuests.Helpers
{
    /// <summary>
    /// The class is stateless and has a default constructor, so any instance gives the same
    /// results. Because each call allocates a fresh list, a caller that runs membership checks
    /// often would keep one returned list rather than call again; List.Contains on these unsorted
    /// lists is a linear scan.
    /// </summary>
    public class EN06_Pres_Data
    {
        /// <summary>
        /// Returns the 11 ids noted beside the signature: six from 3570291 down to 3570286, then
        /// five from 3570274 down to 3570270.
        /// </summary>
        public List<uint> AMSBallots()//11
        {
            return new List<uint> {
                3570291, 3570290, 3570289, 3570288, 3570287, 3570286, //am
                3570274, 3570273, 3570272, 3570271, 3570270
            };
        }

        /// <summary>
        /// Returns 30 ids in four groups marked by the inline comments. The 3411xxx values in the
        /// later groups are listed in descending runs, mixed with three 3570xxx values.
        /// </summary>
        public List<uint> BerkeleySpringsBallots()
        {
            return new List<uint>
           {
                3570684, 3570683, 3570682, //election ballots
                3411626, 3411625, 3411624, 3411623, 3411622, 3411621, 3411620, 3411619, 3570681, 3570680, 3570679, //un votes, unruly votes 
                3411609, 3411608, 3411607, 3411606, 3411605, 3411604, 3411603, 3411602, 
                3411618, 3411617, 3411616, 3411615, 3411613, 3411612, 3411611, 3411610 //chaos votes
           };
        }
        /// <summary>
        /// Returns 41 ids. The first nine descend contiguously from 3876288 to 3876280. The
        /// remaining 32 ascend with gaps across the 3891xxx and 3905xxx ranges.
        /// </summary>
        public List<uint> GraftonBallots()
        {
            return new List<uint> {
                3876288, 3876287, 3876286, 3876285, 3876284, 3876283, 3876282, 3876281, 3876280, //warwick stats 
                3891166, 3891167, 3891169, 3891170, 3891171, 3891172, 3891177, 3891178, 3891181, 3891182, 
                3891183, 3891184, 3891185, 3891186, 3891187, 3891188, 3891189, 3891190, 3891192, 3891195, 
                3891196, 3905800, 3905801, 3905802, 3905804, 3905805, 3905806, 3905807, 3905809, 3905811, 
                3905812, 3905813
            };//polling station
        }
        /// <summary>
        /// Returns 19 ids, mostly in descending runs. The final entry, 3604485, comes after
        /// 3604479, so the list is not strictly descending.
        /// </summary>
        public List<uint>HarpersFerryBallots()
        {
           return new List<uint>{
                3604502, 3604501, 3604500, 3604499, 3604498, 3604497, 3604493, 3604492, 3604491, 3604490, 3604489,
                3604488, 3604484, 3604483, 3604482, 3604481, 3604480, 3604479, 3604485
           };
        }
        /// <summary>
        /// Returns 41 ids in the 3391xxx range. Only the first two rows carry group labels, and the
        /// later rows mix descending runs.
        /// </summary>
        public List<uint> HelvetiaBallots()
        {
            return new List<uint>{
                //helvetia
                3391589, 3391588, 3391587, 3391586, 3391585, 3391584, 3391583, 3391582, 3391581, 3391580,//special
                3391625, 3391624, 3391623, 3391622, 3391621, 3391620, 3391619, 3391618, 3391617, 3391615,//indie v cons 1
                3391601, 3391600, 3391599, 3391597, 3391596, 3391595, 3391594, 3391593, 3391592, 3391591,
                3391590, 3391613, 3391612, 3391611, 3391610, 3391606, 3391605, 3391604, 3391603, 3391602,
                3391598
            };
        }
        /// <summary>
        /// Returns the longest ballot list. It interleaves rows from the 3575xxx and 5410xxx ranges
        /// rather than keeping each range together, so code must not assume the list is sorted by
        /// value.
        /// </summary>
        public List<uint> LewisburgBallots()
        {
            return new List<uint>
           {
                5410703, 5410702, 5410701, 5410700, 5410699, 5410698, 5410697, 5410696, 5410695, 5410694, 5410693, 5410692, 3575892, 5410689, 5410688, 5410687, 5410686, 5410685, 5410684,
                5410683, 5410682, 5410680, 5410679, 5410678, 5410677, 5410676, 5410675, 5410674, 5410673, 5410672, 5410670, 5410668, 5410667, 5410666, 5410665, 5410664,
                3575820, 5410746, 5410745, 5410744, 5410743, 5410742, 5410741, 5410740, 5410739, 5410738, 5410737, 5410736, 5410735,
                3575827, 3575826, 3575825, 3575824, 3575823, 3575822, 3575821, 3575819, 3575817, 3575816,
                3575814, 3575813, 3575812, 3575811, 3575810, 3575809, 3575808, 3575807,
                5410811, 5410810, 5410809, 5410808, 5410807, 5410806, 5410805, 5410804, 5410803, 5410802, 5410801, 5410800, 5410780, 5410779, 5410777, 5410775, 5410774, 5410773, 5410772, 5410771, 5410770, 5410769, 5410768, 5410767, 5410766, 5410765, 5410764, 5410758, 5410757, 5410756, 5410755, 5410754,
                3575920,
                3575881, 3575880, 3575879, 3575877, 3575876,
                3575838, 3575837, 3575836, 3575835, 3575834, 3575833, 3575832,
                5410823, 5410822, 5410821, 5410819, 5410818, 5410817, 5410812,
                3575924, 3575923, 3575922, 3575921, 3575919, 3575918
           };
        }

        /// <summary>
        /// Unlike most of the ballot lists, this one is written in ascending runs. Its 34 ids fall
        /// into three groups labelled by the inline comments.
        /// </summary>
        public List<uint> SummervilleBallots()
        {
            return new List<uint> {
                3827563, 3827564, 3827565, 3827566, 3827567, 3827568, 3827569, 3827570, 3827571, 3827572,//unruly
                3827740, 3827741, 3827742, 3827743, 3827744, 3827745, 3827747, 3827748,//ems
                3835656, 3835657, 3835658, 3835659, 3835663, 3835664, 3835665, 3835666, 3835667, 3835668,
                3835669, 3835670, 3835671, 3835672, 3835673, 3835674//secret election ballots
            };
        }

        /// <summary>
        /// Despite the single name, the inline comments mark three locations in one returned list.
        /// Its middle block is 48 contiguous ids descending from 5408270 to 5408223.
        /// </summary>
        public List<uint> WatogaBallots()
        {
            return new List<uint>
           {
                //watoga
                3570297, 3570296, 3570295, 3570294, 3570293, 3570292,
                3570269, 3570268, 3570267, 3570266, 3570265, 3570264, 3570263, 3570262, 3570261, 3570260,
                3570259, 3570258, 3570348, 3570347, 3570337, 3570336, 3570335, 3570334, 3570333, 3570332,//polling station
                3570331, 3570330, 3570329, 3570328, 3570327, 3570326, 3570325, 3570324, //polling station
                3570320, 3570319, 3570323, 3570322, 3570321, 3570318, 3570317, 3570346, 3570345, 3570344,//pollingstation
                3570343, 3570342, 3570341, 3570340, 3570339, 3570338, //polling station
                //phelpsburg
                5408270, 5408269, 5408268, 5408267, 5408266, 5408265, 5408264, 5408263, 5408262, 5408261,
                5408260, 5408259, 5408258, 5408257, 5408256, 5408255, 5408254, 5408253, 5408252, 5408251, 
                5408250, 5408249, 5408248, 5408247, 5408246, 5408245, 5408244, 5408243, 5408242, 5408241, 
                5408240, 5408239, 5408238, 5408237, 5408236, 5408235, 5408234, 5408233, 5408232, 5408231, 
                5408230, 5408229, 5408228, 5408227, 5408226, 5408225, 5408224, 5408223,
                //old bedington station
                3570401, 3570400, 3570399, 3570398, 3570397, 3570396, 3570389, 3570388, 3570387, 3570386,
                3570385, 3570384, 3570383, 3570382, 3570381, 3570380, 3570379, 3570378, 3570377, 3570376,
                3570375, 3570374, 3570373, 3570372, 3570371, 3570370, 3570369, 3570368, 3570367,
                3570349, 3570395, 3570394, 3570393, 3570392, 3570391, 3570390
           };
        }

        /// <summary>
        /// The 3000, 6000 and 8000 suffixes only name separate lists in this code. Nothing here
        /// shows that any list is linked to a value inside the data. Entries carry per-place
        /// labels, and some labels, such as smithville, appear on more than one row.
        /// </summary>
        public List<uint> SoundMarkers3000()
        {
            return new List<uint>
           {
                3604516, 3604517, 3604518, 3604519, 3604520, 3604521, 3604522, 3604523, //Harpers
                2841485, 2841486, 2841487, 2841488, //winhall
                2841490, //smithville 
                2841492,  3504987, 3504988, 3504989, 3504990, 3504995, //smithville 
                3528960, //alpine
                3528966, //alpine workshop
                3570430, 3570431, 3570432, 3570433, 3570687, 3570688, //watoga
                3570689, 3570690, 3570691, 3570692, 3570693, 3570694, 3570695, 3570696, //watoga
                3604517, 3604518, 3604519, 3604520, 3604521, 3604522, 3604523, //harpers
                3850308, 3850309, 3850310, 3850311, //point pleasant
                3911866, 3911867, 3911868, 3911869, 3911870, 3911871, 3911872, //camp hope
                5554364, 5572901 //blouser farms outside
           };
        }

        /// <summary>
        /// Returns the four ids noted beside the signature. One of them is in the 2841xxx range,
        /// and three run contiguously from 5410759 to 5410761.
        /// </summary>
        public List<uint> SoundMarkers6000()//4 sounds
        {
            return new List<uint>
           {
                2841491, 5410759, 5410760, 5410761
           };
        }

        /// <summary>
        /// Returns a list holding just one id. Callers still get a list, so code that iterates over
        /// the sound-marker lists can treat all three the same way.
        /// </summary>
        public List<uint> SoundMarkers8000() //1
        {
            return new List<uint>
            { 2841474 }
        ;
        }

        /// <summary>
        /// The inline counts match the entries on each row: 4, 6, 2, 6, 3, 8, 6, 3 and 6, for 44
        /// ids in total. When adding an id, keep the row count in its comment in step with the row.
        /// </summary>
        public List<uint> voteCounters()
        {
            return new List<uint> {
                323565, 329263, 336214, 336249, //drafting desk, ams meeting, polling station
                3277652, 3277661, 3277662, 3277663, 3277664, 3277665, //ams
                3411599, 3411600,//2 warwick
                3570209, 3570210, 3570211, 3570212, 3570213, 3570214, //6 watoga
                3604503, 3604504, 3604505, //3 harpers
                3819400, 3819401, 3819402, 3819403, 3819424, 3819430, 3819431, 3819432, //8 security institute
                3857700, 3857701, 3857702, 3857703, 3857704, 3857705,//6 smithville
                5410153, 5410154, 5410155,//3 summerville
                5410479, 5410487, 5410488, 5410489, 5410490, 5410491 //6 lewisburg
            };
        }
    }
}
