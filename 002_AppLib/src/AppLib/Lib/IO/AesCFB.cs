/*
 * Runs AES in byte-wise cipher feedback. The base class's ECB encryptor turns the current IV into
 * a keystream block, and each byte is XORed with the next keystream byte. The resulting ciphertext
 * byte is written back into IV, so the next block depends on it. IV, XorBlock and XorIndex persist
 * across calls, so encoder and decoder must process the same bytes in the same order. Array and
 * single-byte calls share that position and can be mixed.
 */
using System.Security.Cryptography;

namespace AppLib.Lib.IO
{
  public class AesCFB: AesCrypto
  {
    public AesCFB( byte[] key, byte[] iv = null, int block_size = 128 ):base( key, iv, block_size)
    {
    }

    public override void Encode( byte[] data)
    {
      for (int i = 0; i < data.Length; i++)
      {
        // XorIndex starts at BlockBytes (16 for 128 bits), so the very first byte already builds a
        // keystream block, and every 16 bytes after that refresh it again.
        if (XorIndex >= this.BlockBytes)
        {
          Transform.TransformBlock(this.IV, 0, this.IV.Length, this.XorBlock, 0);
          XorIndex = 0;
        }
        data[i] ^= XorBlock[XorIndex];
        // The ciphertext byte, not the plain byte, is fed back into IV; this is what Decode must
        // reproduce.
        IV[XorIndex++] = data[i];
      }
    }


    public override byte Encode( byte data)
    {
      if (XorIndex >= this.BlockBytes)
      {
        Transform.TransformBlock(this.IV, 0, this.IV.Length, this.XorBlock, 0);
        XorIndex = 0;
      }
      data ^= XorBlock[XorIndex];
      IV[XorIndex++] = data;
      return data;
    }

    public override void Decode( byte[] data )
    {
      for (int i = 0; i < data.Length; i++)
      {
        if (XorIndex >= this.BlockBytes)
        {
          Transform.TransformBlock(this.IV, 0, this.IV.Length, this.XorBlock, 0);
          XorIndex = 0;
        }
        // The ciphertext must be saved before the XOR overwrites it, otherwise IV would differ
        // from the encoder's and later blocks would decode wrongly.
        IV[XorIndex] = data[i];
        data[i] ^= XorBlock[XorIndex++];
      }
    }

    public override byte Decode( byte data)
    {
      if(XorIndex >= this.BlockBytes)
      {
        Transform.TransformBlock(this.IV, 0, this.IV.Length, this.XorBlock, 0);
        XorIndex = 0;
      }
      IV[XorIndex] = data;
      data ^= XorBlock[XorIndex++];
      return data;
    }
  }

  /// <summary>
  /// Encodes and decodes with the same keystream feedback steps as AesCFB, byte by byte, with no
  /// padding or whole-block alignment.
  /// </summary>
  public class AesCBC: AesCrypto
  {
    public AesCBC( byte[] key, byte[] iv = null, int block_size = 128)
      : base(key, iv, block_size)
    {
    }

    public override void Encode( byte[] data )
    {
      for(int i = 0; i < data.Length; i++)
      {
        if(XorIndex >= this.BlockBytes)
        {
          Transform.TransformBlock(this.IV, 0, this.IV.Length, this.XorBlock, 0);
          XorIndex = 0;
        }
        data[i] ^= XorBlock[XorIndex];
        IV[XorIndex++] = data[i];        
      }
    }


    public override byte Encode( byte data )
    {
       if(XorIndex >= this.BlockBytes)
        {
          Transform.TransformBlock(this.IV, 0, this.IV.Length, this.XorBlock, 0);
          XorIndex = 0;
        }
        data ^= XorBlock[XorIndex];
        IV[XorIndex++] = data;
        return data;
    }

    public override void Decode( byte[] data )
    {
      for (int i = 0; i < data.Length; i++)
      {
        if (XorIndex >= this.BlockBytes)
        {
          Transform.TransformBlock(this.IV, 0, this.IV.Length, this.XorBlock, 0);
          XorIndex = 0;
        }
        // Same save-before-XOR order as in AesCFB.Decode.
        IV[XorIndex] = data[i];
        data[i] ^= XorBlock[XorIndex++]; 
      }
    }

    public override byte Decode( byte data)
    {
      if(XorIndex >= this.BlockBytes)
      {
        Transform.TransformBlock(this.IV, 0, this.IV.Length, this.XorBlock, 0);
        XorIndex = 0;
      }
      IV[XorIndex] = data;
      data ^= XorBlock[XorIndex++];
      return data;
    }
  }

}
