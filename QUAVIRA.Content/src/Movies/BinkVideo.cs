using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace QUAVIRA.Content.Movies;

/// <summary>BINK video. Block based, lossy.</summary>
public sealed class BinkVideo
{
   // Block types.
   const int Skip = 0;
   const int Big = 1;
   const int Moved = 2;
   const int RunFill = 3;
   const int MovedResidue = 4;
   const int IntraDct = 5;
   const int Fill = 6;
   const int InterDct = 7;
   const int TwoColours = 8;
   const int Raw = 9;
   const int HighTrees = 16;

   readonly string _what;
   readonly BinkPlane[] _last;
   readonly BinkBundle _types, _bigTypes, _colours, _patterns, _moveX, _moveY, _intraDc, _interDc, _runs;
   readonly BinkTree[] _colourHighTrees = new BinkTree[HighTrees];
   readonly BinkTables _tables;
   readonly BinkCoefficients _coefficients;
   /// <summary>
   /// Scratch 8×8 block, row after row, reused for every block drawn new.
   /// </summary>
   readonly byte[] _block = new byte[64];
   int _lastColourHigh;

   public BinkVideo(int width, int height, BinkTables tables, string what)
   {
      _what = what;
      _tables = tables;
      _coefficients = new BinkCoefficients(tables);

      // Chroma planes are half size rounded up, so a 321×241 movie gives 161×121 U and V planes.
      Planes = new BinkPlane[]
      {
         new(width, height),
         new((width + 1) / 2, (height + 1) / 2),
         new((width + 1) / 2, (height + 1) / 2),
      };
      // Each last plane matches its picture plane's size, so the two can be swapped every frame.
      _last = Planes.Select(p => new BinkPlane(p.Width, p.Height)).ToArray();

      _types = new BinkBundle(what + ": block types", tables);
      _bigTypes = new BinkBundle(what + ": sub-block types", tables);
      _colours = new BinkBundle(what + ": colours", tables);
      _patterns = new BinkBundle(what + ": patterns", tables);
      _moveX = new BinkBundle(what + ": x motion", tables);
      _moveY = new BinkBundle(what + ": y motion", tables);
      _intraDc = new BinkBundle(what + ": intra DC", tables);
      _interDc = new BinkBundle(what + ": inter DC", tables);
      _runs = new BinkBundle(what + ": run lengths", tables);
      for (int i = 0; i < HighTrees; i++)
         _colourHighTrees[i] = new BinkTree(tables);
   }

   /// <summary>The Y, U and V picture, at the movie's width and height.</summary>
   public IReadOnlyList<BinkPlane> Planes { get; }

   /// <summary>Draw the next frame onto the <see cref="Planes"/>, from one packet.</summary>
   public void Decode(ReadOnlySpan<byte> packet)
   {
      // After the swap, the planes being drawn over are the old ones, and _last holds the previous
      // frame that moved blocks copy from.
      for (int p = 0; p < Planes.Count; p++)
         Planes[p].SwapWith(_last[p]);

      var bits = new BinkBits(packet, _what);
      bits.Skip(32);   // A 32-bit frame header that is not needed here.

      // The planes are coded in the order Y, V, U.
      ReadOnlySpan<int> order = CodedOrder;
      for (int index = 0; index < order.Length; index++)
      {
         int plane = order[index];
         DecodePlane(ref bits, Planes[plane], _last[plane]);
         bits.AlignToWord();
      }
   }

   /// <summary>
   /// Indices into Planes: Y is 0, V is 2, U is 1.
   /// </summary>
   static ReadOnlySpan<int> CodedOrder => [ 0, 2, 1 ];

   void DecodePlane(ref BinkBits bits, BinkPlane now, BinkPlane last)
   {
      ReadPlaneHead(ref bits, now);
      var block = _block.AsSpan();

      for (int top = 0; top < now.BlocksHigh; top++)
      {
         // Every bundle is refilled once per band, before any of its blocks are drawn.
         FillBundles(ref bits);

         for (int left = 0; left < now.BlocksWide; left++)
         {
            // A type is read for every block here, including the bottom row of a big block.
            int type = _types.Next();

            // A big block covers two blocks each way; it is drawn on even rows only, and the block
            // beside it is skipped.
            if (type == Big)
            {
               // On odd rows the big block above already covered this place, so nothing is drawn.
               if ((top & 1) == 0)
               {
                  int sub = _bigTypes.Next();
                  DrawNew(ref bits, sub, block);
                  PutDoubled(block, now, top * 8 * now.Stride + left * 8);
               }

               // The right half of a big block reads no type of its own.
               left++;
               continue;
            }

            // For block (2, 1) with a stride of 64, this is 8 × 64 + 16 = 528.
            int at = top * 8 * now.Stride + left * 8;
            if (type is Skip or Moved or MovedResidue or InterDct)
               DrawFromLast(ref bits, type, now, last, left * 8, top * 8);
            else
            {
               DrawNew(ref bits, type, block);
               for (int row = 0; row < 8; row++)
                  block.Slice(row * 8, 8).CopyTo(now.Samples.AsSpan(at + row * now.Stride));
            }
         }
      }
   }

   void ReadPlaneHead(ref BinkBits bits, BinkPlane plane)
   {
      int blocksWide = plane.BlocksWide;
      int wide = plane.BlocksWide * 8;

      // A band is a row of blocks, eight rows of pixels, fetched as a whole before it is drawn.
      int bandBlocks = wide / 8, bigBlocks = wide / 16, colourBlocks = blocksWide, pixelBlocks = blocksWide;

      _types.Start(bandBlocks);
      _bigTypes.Start(bigBlocks);
      // Sized for 64 colours per block, as many as a raw block reads.
      _colours.Start(colourBlocks * 64);
      // One pattern per row of a two-colour block.
      _patterns.Start(pixelBlocks * 8);
      _moveX.Start(bandBlocks);
      _moveY.Start(bandBlocks);
      _intraDc.Start(bandBlocks);
      _interDc.Start(bandBlocks);
      _runs.Start(pixelBlocks * 48);

      _types.Tree.Read(ref bits);
      _bigTypes.Tree.Read(ref bits);
      foreach (var tree in _colourHighTrees)
         tree.Read(ref bits);
      // The colour context starts over on each plane.
      _lastColourHigh = 0;
      _colours.Tree.Read(ref bits);
      _patterns.Tree.Read(ref bits);
      _moveX.Tree.Read(ref bits);
      _moveY.Tree.Read(ref bits);
      _runs.Tree.Read(ref bits);
   }

   void FillBundles(ref BinkBits bits)
   {
      _types.FillTypes(ref bits);
      _bigTypes.FillTypes(ref bits);
      _colours.FillColours(ref bits, _colourHighTrees, ref _lastColourHigh);
      _patterns.FillPatterns(ref bits);
      _moveX.FillMotion(ref bits);
      _moveY.FillMotion(ref bits);
      _intraDc.FillDc(ref bits, signed: false);
      _interDc.FillDc(ref bits, signed: true);
      _runs.FillRuns(ref bits);
   }

   void DrawNew(ref BinkBits bits, int type, Span<byte> block)
   {
      switch (type)
      {
         case RunFill:
            DrawRunFill(ref bits, block);
            break;
         case IntraDct:
            _coefficients.ReadDct(ref bits, _intraDc.Next(), intra: true);
            _coefficients.Inverse();
            for (int i = 0; i < 64; i++)
               block[i] = (byte)_coefficients.Block[i];
            break;
         case Fill:
            block.Fill((byte)_colours.Next());
            break;
         case TwoColours:
            byte low = (byte)_colours.Next(), high = (byte)_colours.Next();
            for (int row = 0; row < 8; row++)
            {
               int pick = _patterns.Next();
               for (int column = 0; column < 8; column++)
                  block[row * 8 + column] = (pick >> column & 1) != 0 ? high : low;
            }
            break;
         case Raw:
            for (int i = 0; i < 64; i++)
               block[i] = (byte)_colours.Next();
            break;
         default:
            throw new ContentFormatException($"{_what}: block type {type} where a block drawn new is expected");
      }
   }

   void DrawRunFill(ref BinkBits bits, Span<byte> block)
   {
      // Four bits pick one of 16 pixel orders, each 64 entries long.
      var order = _tables.FillOrders.AsSpan((int)bits.Read(4) * 64, 64);
      int at = 0;
      while (at < 63)
      {
         // Runs are stored less one, so 0 means a single pixel.
         int run = _runs.Next() + 1;
         if (at + run > 64)
            throw new ContentFormatException(_what + ": a run fill block's runs pass 64 pixels");

         // A set bit fills the whole run with one colour; otherwise each pixel reads its own.
         bool spread = bits.ReadBit();
         byte fill = spread ? (byte)_colours.Next() : (byte)0;
         for (int i = 0; i < run; i++)
            block[order[at++]] = spread ? fill : (byte)_colours.Next();
      }

      // If the runs stop at 63 pixels, the last one is read on its own.
      if (at == 63)
         block[order[at]] = (byte)_colours.Next();
   }

   void DrawFromLast(ref BinkBits bits, int type, BinkPlane now, BinkPlane last, int x, int y)
   {
      int sx, sy;
      if (type != Skip)
      {
         sx = x + _moveX.Next();
         sy = y + _moveY.Next();
      }
      else
      {
         sx = x;
         sy = y;
      }

      // The source must lie wholly inside the last plane; the width is checked against the stride.
      if (sx < 0 || sy < 0 || sx + 8 > last.Stride || (sy + 8) * last.Stride > last.Samples.Length)
         throw new ContentFormatException($"{_what}: a block moves from ({sx}, {sy}), outside the picture");

      // The block is written at its own place; only the source is moved.
      int at = y * now.Stride + x, from = sy * last.Stride + sx;

      // The block from the last frame is copied first.
      for (int row = 0; row < 8; row++)
         last.Samples.AsSpan(from + row * last.Stride, 8).CopyTo(now.Samples.AsSpan(at + row * now.Stride));

      if (type is Moved or Skip)
         return;

      // A residue block adds coefficients as they are read; an inter block adds an inverse DCT.
      if (type == MovedResidue)
         _coefficients.ReadResidue(ref bits, (int)bits.Read(7));
      else
      {
         _coefficients.ReadDct(ref bits, _interDc.Next(), intra: false);
         _coefficients.Inverse();
      }
      for (int index = 0; index < 64; index++)
      {
         int location = at + (index >> 3) * now.Stride + (index & 7);
         // The sum wraps in a byte, so 250 plus 10 stores 4.
         now.Samples[location] = (byte)(now.Samples[location] + _coefficients.Block[index]);
      }
   }

   /// <summary>Copy an eight-samples-wide block across a block twice the size on each side.</summary>
   static void PutDoubled(ReadOnlySpan<byte> block, BinkPlane plane, int at)
   {
      for (int row = 0; row < 16; row++)
      {
         var samples = plane.Samples.AsSpan(at + row * plane.Stride, 16);
         for (int column = 0; column < 16; column++)
            samples[column] = block[(row >> 1) * 8 + (column >> 1)];
      }
   }
}
