/*
 * Builds the default lacing patterns. Each static sequence method turns an ordered list of eyelet
 * constraints into an ordered list of (eyelet, Inside/Outside) pairs. CreateDefaultPatterns wraps
 * those methods into LacesSchemaPattern objects, each with an option number and an image file
 * name, and keys them by name. Every sequence method splits the list at halfCount = Count / 2 and
 * branches on whether halfCount is odd. The methods keep no state; they only index into the list
 * they are given.
 */
using System;
using System.Collections.Generic;

namespace Callavo
{
  public class LacesSchemaDefaultPatterns
  {
    #region Criss-Cross patterns

    /// <summary>
    /// Outside becomes Inside and every other value becomes Outside.
    /// </summary>
    static LacesConstraint.EPosition SwapPosition(LacesConstraint.EPosition p)
    {
      return p == LacesConstraint.EPosition.Outside ? LacesConstraint.EPosition.Inside : LacesConstraint.EPosition.Outside;
    }

    /// <summary>
    /// Criss-cross order. A first pass alternates even indexes from the front and from the back
    /// until they meet, then the side flips and a second pass covers the odd indexes. Option 1
    /// starts Outside instead of Inside; option 2 starts Inside but flips once in each pass. Traced
    /// for 6 eyelets: 0, 4, 2 then 3, 1, 5; for 8 eyelets: 0, 6, 2, 4 then 3, 5, 1, 7.
    /// </summary>
    static List<Tuple<LacesConstraint, LacesConstraint.EPosition>> CrissCrossSequence(List<LacesConstraint> eyelets, int option)
    {
      List<Tuple<LacesConstraint, LacesConstraint.EPosition>> patternEyelets = new List<Tuple<LacesConstraint, LacesConstraint.EPosition>>();

      int halfCount = eyelets.Count / 2;
      // With odd halfCount the front walk ends on the middle even index halfCount - 1, and the
      // second pass runs upward from halfCount to the last eyelet.
      if ((halfCount % 2) != 0)
      {
        LacesConstraint.EPosition pos = LacesConstraint.EPosition.Inside;
        if (option == 1) pos = LacesConstraint.EPosition.Outside;

        for (int i = 0; i < halfCount; i++)
        {
          int ind = i * 2;
          // Option 2 flips just before the meeting eyelet, so with 6 eyelets, 0 and 4 are Inside
          // and 2 is Outside.
          if (option == 2 && ind == halfCount - 1) pos = SwapPosition(pos);
          patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));
          // Without this break the back index, 6 - 4 = 2 for 6 eyelets, would add the same eyelet
          // a second time.
          if (ind == halfCount - 1) break;

          ind = eyelets.Count - (i + 1) * 2;
          patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));
        }

        // The second pass takes the opposite side; for option 2 this undoes the earlier flip, so
        // it starts Inside again.
        pos = SwapPosition(pos);
        for (int i = 0; i < halfCount; i++)
        {
          int ind = halfCount + i * 2;
          patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind],
            pos));
          if (ind == eyelets.Count - 1) break;
          ind = halfCount - (i + 1) * 2;
          // Option 2 flips after the first eyelet of the second pass, so with 6 eyelets 3 is
          // Inside and 1 and 5 are Outside.
          if (option == 2 && i == 0) pos = SwapPosition(pos);
          patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));
        }

        return patternEyelets;
      }
      else
      {
        // With even halfCount the back walk ends on halfCount, and the second pass steps down from
        // halfCount - 1 on the front and up from halfCount + 1 on the back.
        LacesConstraint.EPosition pos = LacesConstraint.EPosition.Inside;
        if (option == 1) pos = LacesConstraint.EPosition.Outside;

        for (int i = 0; i < halfCount; i++)
        {
          int ind = i * 2;
          patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));

          ind = eyelets.Count - (i + 1) * 2;
          // Option 2 flips on the meeting eyelet halfCount, so with 8 eyelets, 0, 6 and 2 are
          // Inside and 4 is Outside.
          if (option == 2 && ind == halfCount) pos = SwapPosition(pos);
          patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));
          if (ind == halfCount) break;
        }

        pos = SwapPosition(pos);
        for (int i = 0; i < halfCount; i++)
        {
          int ind = halfCount - 1 - i * 2;
          patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind],
            pos));

          ind = halfCount + 1 + i * 2;
          if (option == 2 && i == 0) pos = SwapPosition(pos);
          patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));
          // The second pass ends once the last eyelet, Count - 1, has been added.
          if (ind == eyelets.Count - 1) break;
        }

        return patternEyelets;
      }
    }

    #endregion

    #region Lightning pattern
    /// <summary>
    /// Lightning order; the option argument is not read. Every add follows exactly one flip, so
    /// sides strictly alternate, starting Outside. Each step of two takes i from the front, then
    /// two adjacent eyelets from the back, then i + 1. The last eyelet always closes the list. For
    /// 8 eyelets the order is 0, 6, 5, 1, 2, 4, 3, 7; for 6 it is 0, 4, 3, 1, 2, 5.
    /// </summary>
    static List<Tuple<LacesConstraint, LacesConstraint.EPosition>> LightningSequence(List<LacesConstraint> eyelets, int option)
    {
      List<Tuple<LacesConstraint, LacesConstraint.EPosition>> patternEyelets = new List<Tuple<LacesConstraint, LacesConstraint.EPosition>>();

      var halfCount = eyelets.Count / 2;
      bool oddHalfCount = ((halfCount) % 2) != 0;
      LacesConstraint.EPosition pos = LacesConstraint.EPosition.Inside;
      for (int i = 0; i < halfCount; i += 2)
      {
        int ind = i;
        pos = SwapPosition(pos);
        patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));
        // With odd halfCount the front walk reaches the middle index halfCount - 1 first, and the
        // loop stops there.
        if (ind == halfCount - 1 && oddHalfCount) break;

        ind = eyelets.Count - (i + 2);
        pos = SwapPosition(pos);
        patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));
        // With even halfCount the back walk lands on halfCount, so its neighbour halfCount - 1 is
        // added and the loop stops before i + 1 is reached.
        if (ind == halfCount && !oddHalfCount)
        { // Force right side priority
          pos = SwapPosition(pos);
          patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind - 1], pos));
          break;
        }

        ind--;
        pos = SwapPosition(pos);
        patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));

        ind = i + 1;
        pos = SwapPosition(pos);
        patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));
      }

      // The closing eyelet gets one more flip, so the alternation holds to the end.
      pos = SwapPosition(pos);
      patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[eyelets.Count - 1],
        pos));

      return patternEyelets;
    }
    #endregion

    #region SawTooth pattern
    /// <summary>
    /// Saw-tooth order; the option argument is not read. Sides alternate starting Inside, because
    /// pos starts Outside and is flipped before each add. The one exception is where a flip before
    /// a break carries into the next add. The front index i is paired with Count - (i + 3) from the
    /// back. Then comes the middle eyelet halfCount - 1, plus halfCount - 2 when halfCount is odd,
    /// and a last loop finishes the list. For 8 eyelets the order is 0, 5, 2, 3, 4, 1, 6, 7; for 6
    /// it is 0, 3, 2, 1, 4, 5.
    /// </summary>
    static List<Tuple<LacesConstraint, LacesConstraint.EPosition>> SawToothSequence(List<LacesConstraint> eyelets, int option)
    {
      List<Tuple<LacesConstraint, LacesConstraint.EPosition>> patternEyelets = new List<Tuple<LacesConstraint, LacesConstraint.EPosition>>();
      var halfCount = eyelets.Count / 2;
      bool oddHalfCount = ((halfCount) % 2) != 0;
      var pos = LacesConstraint.EPosition.Outside;
      int ind;
      for (int i = 0; i < halfCount; i += 2)
      {
        ind = i;
        pos = SwapPosition(pos);
        patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));
        // Flipping before the break prepares the side for the unflipped add of halfCount - 1
        // below, which keeps the alternation.
        if (ind == halfCount - 2 && !oddHalfCount)
        {
          pos = SwapPosition(pos);
          break;
        }

        ind = eyelets.Count - (i + 3);
        pos = SwapPosition(pos);
        patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));
        // The same early flip is used for odd halfCount, where the back walk stops on halfCount.
        if (ind == halfCount && oddHalfCount)
        {
          pos = SwapPosition(pos);
          break;
        }
      }

      ind = halfCount - 1;
      patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));

      if (oddHalfCount)
      {
        pos = SwapPosition(pos);
        ind--;
        patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));
      }

      // With odd halfCount the start moves up by one, so for 6 eyelets this loop begins at 4.
      for (int i = oddHalfCount ? halfCount + 1 : halfCount; 
        i < eyelets.Count; i += 2)
      {
        ind = i;
        pos = SwapPosition(pos);
        patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));
        // At Count - 2 the last eyelet is added right after it and the loop ends, so no back index
        // is computed.
        if (ind == eyelets.Count - 2)
        {
          pos = SwapPosition(pos);
          ind++;
          patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));
          break;
        }

        // Mirrored back index: for 8 eyelets and ind 4, 8 - 4 - 3 = 1.
        ind = eyelets.Count - ind - 3;
        pos = SwapPosition(pos);
        patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));
      }

      return patternEyelets;
    }
    #endregion

    #region TrainTrack
    /// <summary>
    /// Train-track order; the option argument is not read. Eyelets go in adjacent pairs, (i, i + 1)
    /// from the front and (Count - i - 2, Count - i - 3) from the back. Sides strictly alternate,
    /// starting Outside. For 4 eyelets the result is 0, 1, 2, 3.
    /// </summary>
    static List<Tuple<LacesConstraint, LacesConstraint.EPosition>> TrainTrackSequence(List<LacesConstraint> eyelets, int option)
    {
      List<Tuple<LacesConstraint, LacesConstraint.EPosition>> patternEyelets = new List<Tuple<LacesConstraint, LacesConstraint.EPosition>>();

      var halfCount = eyelets.Count / 2;
      bool oddHalfCount = ((halfCount) % 2) != 0;
      var pos = LacesConstraint.EPosition.Inside;
      int ind;
      for (int i = 0; i < halfCount; i += 2)
      {
        ind = i;
        pos = SwapPosition(pos);
        patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));
        ind++;
        pos = SwapPosition(pos);
        patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));

        if (!oddHalfCount && ind == halfCount - 1)
          break;

        ind = eyelets.Count - (i + 2);
        pos = SwapPosition(pos);
        patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));
        ind--;
        pos = SwapPosition(pos);
        patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));

        if (ind == halfCount && oddHalfCount)
        {
          // This flip and the flip in the odd branch below cancel, so the next add still
          // alternates with the last one.
          pos = SwapPosition(pos);
          break;
        }
      }

      int i1 = halfCount;
      if (oddHalfCount)
      {
        i1 = halfCount - 1;
        pos = SwapPosition(pos);
      }

      // With odd halfCount, ind1 steps down by 2 and the loop condition cannot end the loop; the
      // two checks for the last eyelet, Count - 1, are then the only exits.
      for (int ind1 = i1; ind1 < eyelets.Count; ind1 += oddHalfCount ? -2 : 2)
      {
        ind = ind1;

        pos = SwapPosition(pos);
        patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));

        if (oddHalfCount) ind--;
        else ind++;
        pos = SwapPosition(pos);
        patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));

        if (ind == eyelets.Count - 1) break;

        // The back index is mirrored from ind1; with even halfCount it is paired with the eyelet
        // below it, and with odd halfCount with the one above.
        if (oddHalfCount)
          ind = eyelets.Count - ind1;
        else
          ind = eyelets.Count - (ind1 + 2);
        pos = SwapPosition(pos);
        patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));
        if (oddHalfCount) ind++;
        else ind--;
        pos = SwapPosition(pos);
        patternEyelets.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(eyelets[ind], pos));

        if (ind == eyelets.Count - 1) break;
      }

      return patternEyelets;
    }
    #endregion

    /// <summary>
    /// Builds a fresh dictionary on each call. The keys are each pattern's Name, which is a value
    /// from the static fields below. If two of those strings are equal, the later pattern replaces
    /// the earlier one. Only the option-1 criss-cross sets the right-side priority flag.
    /// </summary>
    public static Dictionary<string, LacesSchemaPattern> CreateDefaultPatterns()
    {
      Dictionary<string, LacesSchemaPattern> dict = 
        new Dictionary<string, LacesSchemaPattern>();
      
      LacesSchemaPattern[] patterns = new LacesSchemaPattern[]{
          new LacesSchemaPattern(Default, CrissCrossSequence, 0, "ic_crisscross.png"),
          new LacesSchemaPattern(Lightning, LightningSequence, 0, "ic_lightning.png"),
          new LacesSchemaPattern(SawTooth, SawToothSequence, 0, "ic_sawtooth.png"),
          new LacesSchemaPattern(TrainTrack, TrainTrackSequence, 0, "ic_traintrack.png"),
          new LacesSchemaPattern(CrissCross_2, CrissCrossSequence, 1, "ic_crisscross2.png", true),
          new LacesSchemaPattern(CrissCross_3, CrissCrossSequence, 2, "ic_crisscross3.png"),
          };

      foreach (LacesSchemaPattern pattern in patterns)
      {
        dict[pattern.Name] = pattern;
      }

      return dict;
    }

    /// <summary>
    /// These are set once, at static field initialization, before CreateDefaultPatterns can read
    /// them; Default holds the result for "CrissCross".
    /// </summary>
    public static readonly string Default = I18n.Tr("CrissCross");
    public static readonly string SawTooth = I18n.Tr("SawTooth");
    public static readonly string Lightning = I18n.Tr("Lightning");
    public static readonly string TrainTrack = I18n.Tr("TrainTrack");
    public static readonly string CrissCross_2 = I18n.Tr("CrissCross_2");
    public static readonly string CrissCross_3 = I18n.Tr("CrissCross_3");
  }
}
