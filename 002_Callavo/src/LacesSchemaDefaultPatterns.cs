/*
 * Builds the default set of lacing patterns. Each pattern pairs a translated name, one of four
 * static sequence builders, an option value and an image file, and the patterns are stored in a
 * dictionary keyed by that name. Each builder takes the eyelet list and returns an ordered list of
 * (eyelet, position) tuples. It derives its indices from pairs_count = Count / 2 and from whether
 * that count is odd. Only CrissCrossSequence reads the option, so the three criss-cross entries
 * share one builder and differ only by option 0, 1 or 2. SwapPosition is the toggle every builder
 * uses to move between Inside and Outside.
 */
using System;
using System.Collections.Generic;

namespace Callavo
{
    public class LacesSchemaDefaultPatterns
    {

        /// <summary>
        /// Each pattern is written into the dictionary under its Name. If two translated names are
        /// equal, the later entry replaces the earlier one, so the result can hold fewer than six
        /// patterns.
        /// </summary>
        public static Dictionary<string, LacesSchemaPattern> CreateDefaultPatterns()
        {
            var dic = new Dictionary<string, LacesSchemaPattern>();
            LacesSchemaPattern[] patterns =
            {
                new LacesSchemaPattern(Default, CrissCrossSequence, 0, "ic_crisscross.png"),
                new LacesSchemaPattern(Lightning, LightningSequence, 0, "ic_lightning.png"),
                new LacesSchemaPattern(SawTooth, SawToothSequence, 0, "ic_sawtooth.png"),
                new LacesSchemaPattern(TrainTrack, TrainTrackSequence, 0, "ic_traintrack.png"),
                new LacesSchemaPattern(CrissCross_2, CrissCrossSequence, 1, "ic_crisscross2.png",true),
                new LacesSchemaPattern(CrissCross_3, CrissCrossSequence, 2, "ic_crisscross3.png"),
            };
            foreach (var pattern in patterns) dic[pattern.Name] = pattern;

            return dic;
        }

        /// <summary>
        /// These translated strings serve as both the display name of each pattern and its key in
        /// the dictionary built above.
        /// </summary>
        public static readonly String Default = I18n.Tr("CrissCross");
        public static readonly String SawTooth = I18n.Tr("SawTooth");
        public static readonly String Lightning = I18n.Tr("Lightning");
        public static readonly String TrainTrack = I18n.Tr("TrainTrack");
        public static readonly String CrissCross_2 = I18n.Tr("CrissCross_2");
        public static readonly String CrissCross_3 = I18n.Tr("CrissCross_3");


        /// <summary>
        /// Returns Inside for Outside, and Outside for every other value.
        /// </summary>
        static LacesConstraint.EPosition SwapPosition(LacesConstraint.EPosition p)
        {
            return p == LacesConstraint.EPosition.Outside ? LacesConstraint.EPosition.Inside : LacesConstraint.EPosition.Outside;
        }

        /// <summary>
        /// The first pass visits even indices and the second pass visits odd indices, and the
        /// position flips between the passes. With 6 eyelets the order is 0,4,2,3,1,5: option 0
        /// tags them I,I,I,O,O,O, option 1 tags them O,O,O,I,I,I, and option 2 tags them
        /// I,I,O,I,O,O.
        /// </summary>
        static List<Tuple<LacesConstraint, LacesConstraint.EPosition>> CrissCrossSequence(List<LacesConstraint> eyelets, int option)
        {
            var order = new List<Tuple<LacesConstraint, LacesConstraint.EPosition>>();

            // The index arithmetic is traced for an even number of eyelets. An empty list yields
            // an empty sequence because neither loop runs.
            var pairs_count = eyelets.Count / 2;
            var odd = pairs_count % 2 != 0;

            if (odd)
            {
                var position = LacesConstraint.EPosition.Inside;
                if (option == 1) position = LacesConstraint.EPosition.Outside;

                for (var i = 0; i < pairs_count; i++)
                {
                    var iL = i * 2;

                    // Option 2 flips the position at the last eyelet of the first pass, which is
                    // index 2 for six eyelets.
                    if (option == 2 && iL == (pairs_count - 1))
                        position = SwapPosition(position);

                    order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iL], position));
                    // breck if last pair
                    if (iL == pairs_count - 1) break;

                    // Walks down from the top even index, so for 6 eyelets, i=0 gives index 4.
                    iL = eyelets.Count - (i + 1) * 2;

                    order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iL], position));
                }
                // The second pass uses the flipped position, so with option 0 it switches from
                // Inside to Outside here.
                position = SwapPosition(position);
                for (var i = 0; i < pairs_count; i++)
                {
                    // The index alternates between pairs_count + 2i and pairs_count - 2(i+1). For
                    // 6 eyelets this gives 3, 1, 5, and the pass stops at the last index.
                    var iR = pairs_count + i * 2;
                    order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iR], position));

                    if (iR == eyelets.Count - 1) break;

                    iR = pairs_count - (i + 1) * 2;
                    // Option 2 flips once more after the first eyelet of the second pass.
                    if (option == 2 && i == 0)
                        position = SwapPosition(position);

                    order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iR], position));
                }
            }
            else
            {
                var position = LacesConstraint.EPosition.Inside;
                if (option == 1) position = LacesConstraint.EPosition.Outside;

                // For 8 eyelets (pairs_count 4), this pass yields 0, 6, 2, 4. Each low even index
                // is paired with one taken from the top, and the pass stops when the top index
                // reaches pairs_count.
                for (var i = 0; i < pairs_count; i++)
                {
                    var iL = i * 2;
                    order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iL], position));

                    iL = eyelets.Count - (i + 1) * 2;

                    // Option 2 flips the position at eyelet pairs_count, which is index 4 for 8
                    // eyelets.
                    if (option == 2 && iL == pairs_count)
                        position = SwapPosition(position);

                    order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iL], position));
                    // breck if last pair
                    if (iL == pairs_count) break;

                }

                position = SwapPosition(position);

                for (var i = 0; i < pairs_count; i++)
                {
                    // The index alternates between pairs_count - 1 - 2i and pairs_count + 1 + 2i.
                    // For 8 eyelets this gives 3, 5, 1, 7, ending at the last index.
                    var iR = (pairs_count - 1) - i * 2;
                    order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iR], position));

                    iR = (pairs_count + 1) + i * 2;
                    if (option == 2 && i == 0)
                        position = SwapPosition(position);

                    order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iR], position));
                    if (iR == eyelets.Count - 1) break;

                }
            }
            return order;
        }

        /// <summary>
        /// Every entry flips the position before it is added, so positions alternate starting with
        /// Outside. For 8 eyelets the order is 0,6,5,1,2,4,3,7, and for 6 eyelets it is
        /// 0,4,3,1,2,5. The final add reads eyelets[Count - 1], so the list must not be empty.
        /// </summary>
        static List<Tuple<LacesConstraint, LacesConstraint.EPosition>> LightningSequence(List<LacesConstraint> eyelets, int option)
        {
            var order = new List<Tuple<LacesConstraint, LacesConstraint.EPosition>>();

            var pairs_count = eyelets.Count / 2;
            var odd = pairs_count % 2 != 0;
            var pos = LacesConstraint.EPosition.Inside;

            // Each step of two covers the low index i, then the high indices Count-(i+2) and
            // Count-(i+3), then i+1. For 8 eyelets, i=0 gives 0, 6, 5, 1.
            for (var i = 0; i < pairs_count; i = i + 2)
            {
                var iL = i;
                pos = SwapPosition(pos);
                order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iL], pos));
                if (iL == pairs_count - 1 && odd) break;

                iL = eyelets.Count - (i + 2);

                pos = SwapPosition(pos);
                order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iL], pos));
                // In the even case, reaching pairs_count also adds its lower neighbour and ends
                // the loop. For 8 eyelets this adds 4 and then 3.
                if (iL == pairs_count && !odd)
                {
                    pos = SwapPosition(pos);
                    order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iL - 1], pos));
                    break;
                }
                iL--;
                pos = SwapPosition(pos);
                order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iL], pos));

                var iR = i + 1;
                pos = SwapPosition(pos);
                order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iR], pos));
            }

            pos = SwapPosition(pos);
            order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[eyelets.Count - 1], pos));

            return order;
        }

        /// <summary>
        /// Positions alternate starting with Inside, because pos starts at Outside and is flipped
        /// before the first add. The flip just before each break lets the middle add skip its own
        /// flip without breaking the alternation. For 8 eyelets the order is 0,5,2,3,4,1,6,7, and
        /// for 6 eyelets it is 0,3,2,1,4,5.
        /// </summary>
        static List<Tuple<LacesConstraint, LacesConstraint.EPosition>> SawToothSequence(List<LacesConstraint> eyelets, int option)
        {
            var order = new List<Tuple<LacesConstraint, LacesConstraint.EPosition>>();

            var pairs_count = eyelets.Count / 2;
            var odd = pairs_count % 2 != 0;
            var pos = LacesConstraint.EPosition.Outside;

            //Going up

            for (var i = 0; i < pairs_count; i = i + 2)
            {
                // The up pass pairs each low even index i with Count-(i+3). For 8 eyelets this
                // gives 0 with 5, then 2.
                var iL = i;
                pos = SwapPosition(pos);
                order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iL], pos));
                if (iL == pairs_count - 2 && !odd)
                {
                    pos = SwapPosition(pos);
                    break;
                }

                iL = eyelets.Count - (i + 3);
                pos = SwapPosition(pos);
                order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iL], pos));
                if (iL == pairs_count && odd) 
                {
                    pos = SwapPosition(pos);
                    break;
                }
            }

            // mid is the index just below the halfway point. It is added with the position already
            // flipped before the break.
            var mid = pairs_count - 1;

            order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[mid], pos));

            // With an odd pair count, the eyelet below mid is also added and the down pass starts
            // one index later. For 6 eyelets this adds 2, then 1, and the down pass starts at 4.
            if (odd)
            {

                pos = SwapPosition(pos);
                mid--;

                order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[mid], pos));
            }

            var iStart = odd ? pairs_count + 1 : pairs_count;

            //Going down
            for (var i = iStart; i < eyelets.Count; i = i + 2)
            {
                var iR = i;
                pos = SwapPosition(pos);
                order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iR], pos));

                // When the index reaches the second-to-last position, the last eyelet is appended
                // and the pass ends. For 8 eyelets this adds 6 and then 7.
                if (iR == eyelets.Count - 2)
                {
                    pos = SwapPosition(pos);

                    iR++;

                    order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iR], pos));
                    break;
                }
                // Mirrors the index downward, so for 8 eyelets, 4 gives 1.
                iR = (eyelets.Count - iR - 3);
                
                pos = SwapPosition(pos);
                order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iR], pos));
            }

            return order;
        }

        /// <summary>
        /// Adds indices in adjacent pairs with positions alternating from Outside, and this builder
        /// revisits eyelets. For 8 eyelets the order is 0,1,6,5,2,3,4,5,2,1,6,7, so indices 5, 2, 1
        /// and 6 each appear twice. For 6 eyelets the order is 0,1,4,3,2,1,4,5.
        /// </summary>
        static List<Tuple<LacesConstraint, LacesConstraint.EPosition>> TrainTrackSequence(List<LacesConstraint> eyelets, int option)
        {
            
            var order = new List<Tuple<LacesConstraint, LacesConstraint.EPosition>>();

            var pairs_count = eyelets.Count / 2;
            var odd = pairs_count % 2 != 0;
            var pos = LacesConstraint.EPosition.Inside;

            //Going up

            for (var i = 0; i < pairs_count; i = i + 2)
            {
                var iL = i;
                pos = SwapPosition(pos);
                order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iL], pos));

                iL++;
                pos = SwapPosition(pos);
                order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iL], pos));

                // With an even pair count, the up pass ends after the pair that reaches
                // pairs_count - 1.
                if (!odd && (iL == pairs_count - 1)) break;

                iL = eyelets.Count - (i + 2);

                pos = SwapPosition(pos);
                order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iL], pos));

                iL--;
                pos = SwapPosition(pos);
                order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iL], pos));

                // With an odd pair count, the up pass ends at pairs_count instead. The flip here
                // is undone by the flip before the down pass, so the alternation stays unbroken.
                if (iL == pairs_count && odd) 
                {
                    pos = SwapPosition(pos);
                    break;
                }
            }

            int iStart = pairs_count;
            // With an odd pair count, the down pass starts at pairs_count - 1 and steps i down by
            // 2. For 10 eyelets it adds 4,3,6,7 and then 2,1,8,9. Otherwise the pass starts at
            // pairs_count and steps up.
            if (odd)
            {
                iStart = pairs_count - 1;
                pos = SwapPosition(pos);
            }
            //Going down
            for (var i = iStart; i < eyelets.Count;)
            {

                var iR = i;
                pos = SwapPosition(pos);
                order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iR], pos));

                
                if (odd) iR--;
                else iR++;

                pos = SwapPosition(pos);
                order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iR], pos));

                // Both break checks stop the pass once the last index has been added.
                if (iR == eyelets.Count - 1) break;

                if (odd) iR = (eyelets.Count - i);
                else iR = (eyelets.Count - (i + 2));


                pos = SwapPosition(pos);
                order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iR], pos));

                if (odd) iR++;
                else iR--;

                pos = SwapPosition(pos);
                order.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[iR], pos));

                if (iR == eyelets.Count - 1) break;


                if (odd) i = i - 2;
                else i = i + 2;
            }

            return order;
        }

    }
}
