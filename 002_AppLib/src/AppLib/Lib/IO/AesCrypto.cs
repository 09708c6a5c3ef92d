using System;
using System.Security.Cryptography;

namespace AppLib.Lib.IO
{
  public abstract class AesCrypto
  {
    /// <summary>
    ///  Initializaéni vektor iv aplikovaný pro CFB block kodóru
    /// </summary>
    protected int     BlockSize;   
    protected int     BlockBytes; 
    protected byte[]  IV;

    protected byte[]  XorBlock; 
    protected int     XorIndex;

    /// <summary>
    /// Transformaéní masina i. pro encodér i. dekodér.
    /// </summary>
    protected ICryptoTransform      Transform; 

    /// <summary>
    /// Kodovaéní bufferu.
    /// </summary>
    /// <param name="data"></param>
    public abstract void Encode( byte[] data);

    /// <summary>
    /// Prevedi zadany 8 bitovy element 
    /// </summary>
    /// <param name="data">enkodovany element</param>
    /// <returns></returns>
    public abstract byte Encode(byte data);

    /// <summary>
    /// Dekodovaéní bufferu.
    /// </summary>
    /// <param name="data"></param>
    public abstract void Decode( byte[] data);

    /// <summary>
    /// Prevedi zadany enkodovany 8 bitovy element zpet na znak
    /// </summary>
    /// <param name="data"></param>
    /// <returns>vraci enkodovany element na znak</returns>
    public  abstract byte Decode(byte data);

    /// <summary>
    /// Inicializace IV AES configurace
    /// </summary>
    public byte[] InitVector 
    {
      get 
      { 
        // A copy is returned so the caller cannot change the live register.
        byte[] res = new byte[this.IV.Length];
        Array.Copy( this.IV, res, res.Length );
        return res; 
      }
      set
      {
        if(value.Length != this.IV.Length)
          throw new System.ArgumentException( "Delka inicializacniho vektoru neni "+this.IV.Length );
        
        Array.Copy( value, this.IV, this.IV.Length);

        // A new IV makes the current keystream block stale, so the next byte encrypts the new
        // register.
        this.XorIndex = XorBlock.Length;
      }
    }

    public AesCrypto( byte[] key, byte[] iv = null, int block_size = 128)
    {                    
      this.BlockSize = block_size;
      // Bits to bytes, so 128 gives 16.
      this.BlockBytes = block_size >> 3;
      
      this.IV = new byte[this.BlockBytes];
      this.XorBlock = new byte[this.BlockBytes];
      // Starting at the end makes the first byte build a keystream block from the IV.
      this.XorIndex = this.BlockBytes;

      if(iv != null)
      {
        // iv must hold at least BlockBytes bytes, and any extra bytes are ignored.
        Array.Copy( iv, this.IV, this.BlockBytes );        
      }
      else
      {
        using( RandomNumberGenerator random = RandomNumberGenerator.Create() )
          random.GetBytes( this.IV );
      }

      RijndaelManaged RM = new RijndaelManaged();
      RM.BlockSize = this.BlockSize;
      RM.KeySize   = this.BlockSize;   // Pro jednoduchou komunikaci je potreba udrzet stejnou delku jako bloku
      // ECB on exactly one block is the bare block cipher, and the chaining is done by the
      // subclasses. Only encryption of the register is ever needed, so one encryptor serves both
      // directions.
      RM.Mode      = CipherMode.ECB;
      RM.Key       = key;
      this.Transform = RM.CreateEncryptor();
    }

  }
}
