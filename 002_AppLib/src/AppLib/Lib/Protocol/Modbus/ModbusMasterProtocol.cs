/*
 * Implements a Modbus master over a Communication channel and leaves the framing to subclasses:
 * RTU appends a CRC, and TCP adds an MBAP header with a transaction number. Requests are byte
 * arrays starting with the slave address and function code. They go to Transmit, and the bytes
 * returned by Receive are checked by the decoders for slave, function code and length. GetStatus,
 * GetRegister, SetStatus and SetRegister take flat addresses and resolve them through
 * ModbusAddressConfig into a table and a 0-based address. They then pick the function code and
 * split requests larger than the Max* limits into consecutive chunks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AppLib.Lib.Comm;
using UtilsLib;


namespace AppLib.Lib.Protocol.Modbus
{
    /// <summary>
    /// Komunikační protocol MODBUS, master
    /// 
    /// * Jako komunikacni kanál je použitý Communication, obsažený v této komunikační provider třídě
    /// * Výrazné je rozdělení na implementaci dvou komunikačních protokolů MODBUS: RTU a TCP
    /// 
    /// Pro implementaci jednotlivých protokolů je nutné dodefinovat metody:
    /// 
    ///   MakePacket               zabaleni packetu 
    ///   Transmit                 odesílaní dat
    ///   Receive                  príjem
    /// 
    /// Podporovane funkce:
    /// - Cteni vcetne prekladu adressy ze specifikace pres GetStatus, GetRegister
    /// - Zapsani vcetne prekladu adressy ze specifikace pres SetStatus a SetRegister
    /// </summary>
    public abstract partial class ModbusMasterProtocol : IConnectable, IDisposable
    {
      /// <summary>
      /// Function codes placed in byte 1 of each request and expected back in byte 1 of each reply.
      /// </summary>
      const int fcReadCoilStatus             = 1;    // FC1  - Read Coil Status (0x)
      const int fcReadInputStatus            = 2;    // FC2  - Read Input Status (1x)
      const int fcReadHoldingRegister        = 3;    // FC3  - Read Holding Registers (4x)
      const int fcReadInputRegister          = 4;    // FC4  - Read Input Registers (3x)
      const int fcForceSingleCoil            = 5;    // FC5  - Force Single Coil (0x)
      const int fcPresetSingleRegister       = 6;    // FC6  - Preset Single Register (4x)
      const int fcForceMultipleCoils         = 15;   // FC15 - Force Multiple Coils (0x)
      const int fcPresetMultipleRegisters    = 16;   // FC16 - Preset Multiple Registers (4x)

      /// <summary>
      /// DecodeTable returns InvalidTable (0) for an address outside every range, and the
      /// high-level read and write methods then return false.
      /// </summary>
      public enum TableType
      {
        InvalidTable,
        DiscreteOutputCoils = 1,
        DiscreteInputContacts = 2,
        AnalogInputRegisters = 3,
        AnalogOutputHoldingRegisters = 4
      }

      /// <summary>
      /// Zabalení packetu
      /// </summary>
      public abstract byte[] MakePacket( byte[] data );

      /// <summary>
      /// Odeslání dat
      /// </summary>
      public abstract bool Transmit( byte[] command );

      /// <summary>
      /// Příjem dat
      /// </summary>
      public abstract byte[] Receive( int data_size );

      /// <summary>
      /// Komunikační kanál a zároveň providerem je Communication
      /// </summary>
      public Communication Communication { get; set; }

      /// <summary>
      /// Aktivní timeout
      /// </summary>
      public double ReceiveTimeout { get; set; }

      // konfigurace offsetu pro staré obrázky: the five-digit table (coils 1, inputs 10001,
      // input registers 30001, holding registers 40001)
      ModbusAddressConfig addressConfig = ModbusAddressConfig.Create_FiveDigitsAddress();

      #region Podpora offsetů

      /// <summary>
      ///   Nastavení adresace ModBusu
      /// </summary> 
      public ModbusAddressConfig AddressConfig
      {
        // ModbusAddressConfig is a struct, so this getter returns a copy: changing fields of that
        // copy does not affect this protocol. To change the layout, assign a whole value back or
        // use the per-field properties below.
        get { return addressConfig; }
        set { addressConfig = value; }
      }

      /// <summary>
      ///   Násobitel pro převod DiscreteOutputCoils adresy
      /// </summary> 
      public int CoilStatusOffset
      {
        // Writes straight into the stored struct, so the next DecodeTable sees the change.
        get { return addressConfig.CoilStatusOffset; }
        set { addressConfig.CoilStatusOffset = value; }
      }

      /// <summary>
      ///   Maximální adresa DiscreteOutputCoils
      /// </summary> 
      public int CoilStatusMax
      {
        get { return addressConfig.CoilStatusMax; }
        set { addressConfig.CoilStatusMax = value; }
      }

      // 10
      /// <summary>
      ///   Násobitel pro převod DiscreteInputContacts adresy
      /// </summary> 
      public int InputStatusOffset
      {
        get { return addressConfig.InputStatusOffset; }
        set { addressConfig.InputStatusOffset = value; }
      }

      /// <summary>
      ///   Maximální adresa DiscreteInputContacts
      /// </summary> 
      public int InputStatusMax
      {
        get { return addressConfig.InputStatusMax; }
        set { addressConfig.InputStatusMax = value; }
      }

      // 30
      /// <summary>
      ///   Násobitel pro převod AnalogInputRegisters registrů
      /// </summary> 
      public int InputRegisterOffset
      {
        get { return addressConfig.InputRegisterOffset; }
        set { addressConfig.InputRegisterOffset = value; }
      }

      /// <summary>
      ///   Maximální adresa AnalogInputRegisters registrů
      /// </summary> 
      public int InputRegisterMax
      {
        get { return addressConfig.InputRegisterMax; }
        set { addressConfig.InputRegisterMax = value; }
      }

      //40
      /// <summary>
      ///   Násobitel pro převod AnalogOutputHoldingRegisters bitů
      /// </summary> 
      public int HoldingRegisterOffset
      {
        get { return addressConfig.HoldingRegisterOffset; }
        set { addressConfig.HoldingRegisterOffset = value; }
      }

      /// <summary>
      ///   Maximální adresa AnalogOutputHoldingRegisters registrů
      /// </summary> 
      public int HoldingRegisterMax
      {
        get { return addressConfig.HoldingRegisterMax; }
        set { addressConfig.HoldingRegisterMax = value; }
      }

      #endregion

      #region Parametry komunikace
      /// <summary>
      /// Maximální počet registrů, které lze najednou přečíst ze slave zařízení
      /// </summary>
      public int MaxReadRegisters { get; set; }

      /// <summary>
      /// Maximální počet bitů, který lze najednou přečíst ze slave zařízení
      /// </summary>
      public int MaxReadBits { get; set; }

      /// <summary>
      /// Maximální počet registrů, které lze najednou zapsat do slave zařízení
      /// </summary>
      public int MaxWriteRegisters { get; set; }

      /// <summary>
      /// Maximální počet bitů, který lze najednou zapsat do slave zařízení
      /// </summary>
      public int MaxWriteBits { get; set; }

      /// <summary>
      /// Zakáže použití ForceMultipleCoils pro zápis
      /// </summary>
      public bool DisableForceMultipleCoils { get; set; }

      /// <summary>
      /// Zakáže použití ForceSingleCoil pro zápis
      /// </summary>
      public bool DisableForceSingleCoil { get; set; }

      /// <summary>
      /// Zakáže použití PresetMultipleRegisters pro zápis
      /// </summary>
      public bool DisableForceMultipleRegisters { get; set; }

      /// <summary>
      /// Zakáže použití PresetSingleRegister pro zápis
      /// </summary>
      public bool DisableForceSingleRegister { get; set; }

      /// <summary>
      /// Provádet plný testu odpovědi
      /// </summary>
      bool FullTestResponse { get; set; }

      /// <summary>
      /// The same Communication object seen through the ICommProvider interface; null when no
      /// channel exists.
      /// </summary>
      public ICommProvider CommProvider { get { return Communication; } }
      #endregion

      #region Construction
      /// <summary>
      /// Vstupní konfigurace protokolu. With create_provider the Communication is made from the
      /// same configuration. The limits are the Modbus maxima per request, every function code is
      /// allowed and the reply timeout is 1 s.
      /// </summary>
      public ModbusMasterProtocol(StringUtils.ConfigParams cfg, bool create_provider)
      {
        // With create_provider false no Communication is made, and one must be assigned before any
        // exchange.
        if( create_provider )
          Communication = new Communication( cfg );
        // The subclasses pass ReceiveTimeout to Communication.Transmit. The limits are per-request
        // Modbus maxima: 125 registers read (250 data bytes), 2000 bits read, 123 registers
        // written and 1968 bits written. The Get and Set methods split larger requests to stay
        // within them.
        ReceiveTimeout = 1.0;
        MaxReadRegisters = 125;
        MaxReadBits = 2000;
        MaxWriteRegisters = 123;
        MaxWriteBits = 1968;
      }

      /// <summary>
      /// Vstupní konfigurace protokolu
      /// </summary>
      /// <param name="cfg_str"></param>
      /// <param name="create_provider"></param>
      public ModbusMasterProtocol(string cfg_str, bool create_provider):this(StringUtils.ConfigParams.Create(cfg_str), create_provider)
      {
      }
      #endregion

      #region Connect
      /// <summary>
      /// Připojení se
      /// </summary>
      public bool Connect()
      {
        bool connect = false;

        // Returns false when there is no channel, and reports an open channel as connected without
        // calling Connect again.
        if( Communication != null )
        {
          if(Communication.IsConnected) // pokud je již připojena, tak done
            connect = true; 
          else
            connect = Communication.Connect();
        }

        return connect;
      }

      /// <summary>
      /// Odpojení
      /// </summary>
      public bool Disconnect()
      {
        bool disconnect = false;

        if( Communication != null )
        {
          // An already closed channel counts as successfully disconnected.
          if( !Communication.IsConnected ) // pokud je již odpojena, tak done
            disconnect = true;
          else
            disconnect = Communication.Disconnect();
        }

        return disconnect;
      }

      /// <summary>
      /// Stav připojení
      /// </summary>
      public bool IsConnected
      {
        get { return Communication != null ? Communication.IsConnected : false; }
      }

      /// <summary>
      /// Zavření spojení s providerem
      /// </summary>
      public bool Close()
      {
        bool closed = false;

        if( Communication != null )
        {
          // The property is cleared before closing, so later calls see no channel, and a second
          // Close returns false.
          Communication e = Communication;
          Communication = null;
          closed = e.Close();
        }
        return closed;
      }

      /// <summary>
      /// Uvolnění
      /// </summary>
      public void Dispose()
      {
        if( Communication != null )
        {
          // Detaches the channel before releasing it, as Close does, so a second Dispose does
          // nothing.
          Communication e = Communication;
          Communication = null;
          e.Dispose();
        }
      }
      #endregion

      #region Private
      static int Sig = 1;
      #endregion

      #region Protocol Commands

      public virtual byte[] Make_ReadRegisters( int fc, int slave, int address, int count )
      {
        // Six bytes: slave, function, address and count, each 16-bit field big-endian. Example:
        // slave 1, FC3, address 0x006B, count 3 gives 01 03 00 6B 00 03.
        return new byte[] { (byte)slave, (byte)fc, (byte)(address >> 8), (byte)(0x00ff & address), (byte)(count >> 8), (byte)(0x00ff & count ) } ;
      }

      //vv 0xFF00  ON
      //   0x0000  OFF

      public virtual byte[] Make_WriteSingleRegister( int fc, int slave, int address, int value )
      {
        // FC5 and FC6 requests share the six-byte layout, with the value in place of the count; a
        // coil ON is sent as FF 00.
        return Make_ReadRegisters(fc, slave, address, value);
      }

      //yyyy number of coils to be written
      //Y8   number of Y bytes which follow

      public virtual byte[] Make_WriteMultipleCoils( int fc, int slave, int address, bool[] values )
      {
        // Y is the byte count, the coil count rounded up to whole bytes: 10 coils give Y = 2 and a
        // 9-byte request. Coil i goes to bit (i mod 8) of data byte i/8, lowest bit first, so coil
        // 9 is bit 1 of the second data byte.
        int Y = (7 + values.Length) >> 3;
        byte[] packet = new byte[7 + Y];

        packet[0] = (byte)slave;
        packet[1] = (byte)fc;
        packet[2] = (byte)(address >> 8);
        packet[3] = (byte)(0x00ff & address);
        packet[4] = (byte)(values.Length >> 8);
        packet[5] = (byte)(0x00ff & values.Length);
        packet[6] = (byte)Y;

        for( int i = 0; i < values.Length; i++ )
          if( values[i] )
            packet[7 + (i >> 3)] |= (byte)(1 << (i & 7)); 

        return packet;
      }

      public virtual byte[] Make_WriteMultipleRegisters( int fc, int slave, int address, ushort[] values )
      {
        int i = 0;

        // Seven header bytes (slave, function, address, quantity, byte count) are followed by each
        // register, high byte first, so two registers make an 11-byte request. The byte count
        // field holds twice the quantity in a single byte.
        int head_len = 7;
        int data_len = 2 * values.Length;

        byte[] mb = new byte[head_len + data_len];

        mb[0] = (byte)slave;
        mb[1] = (byte)fc;
        mb[2] = (byte)(address >> 8);
        mb[3] = (byte)(0x00ff & address);
        mb[4] = (byte)(values.Length >> 8);
        mb[5] = (byte)(0x00ff & values.Length);
        mb[6] = (byte)data_len;

        foreach( ushort val in values )
        {
          mb[i+head_len]   = (byte)(val >> 8);
          mb[i+head_len+1] = (byte)(0x00ff & val);
          i += 2;
        }

        return mb;
      }
      #endregion

      #region Method API
      public bool[] ReadBitStatus( int fc, int slave, int address, int count )
      {
        bool[] bits = null;
        // Null is returned when Transmit fails, when Receive gives nothing, or when the decoder
        // rejects the reply.
        if( this.Transmit( this.Make_ReadRegisters( fc, slave, address, count )) )
        {
          // Expected reply length without framing is slave, function, byte count and count/8
          // rounded up, so 10 coils expect 5 bytes.
          byte[] data = this.Receive( 3 + ((count + 7) >> 3 ) );
          if( data != null )
          {
            bits = this.DecodeBitStatus( slave, fc, data, 0, count );
          }
        }

        return bits;

      }

      protected ushort[] ReadRegisterStatus( int fc, int slave, int address, int count )
      {
        ushort[] reg = null;

        if( this.Transmit( this.Make_ReadRegisters( fc, slave, address, count )) )
        {
          // Slave, function, byte count and two bytes per register, so 3 registers expect 9 bytes.
          byte[] data = this.Receive( 3 + 2*count );
          if( data != null )
          {
            reg = this.DecodeRegisterStatus( slave, fc, data, 0, count );
          }
        }

        return reg;
      }


      public bool WriteSingleRegister( int fc, int slave, int address, int value )
      {
        bool done = false;
        byte[] body = this.Make_WriteSingleRegister( fc, slave, address, value );
        if( this.Transmit( body ))
        {
          // An FC5/FC6 reply echoes the six request bytes. FullTestResponse, false by default,
          // demands an exact echo. Otherwise only slave and function code are compared, so an
          // exception reply, whose function code has the high bit set, gives false.
          byte[] data = Receive(6);
          if( data != null )
          {
            if( FullTestResponse )
              done = data.SequenceEqual( body );
            else
            {
              if( TestAdress( slave, data, 0))
                if( TestFC( fc, data, 1 ))
                  done = true;
            }
          }
        }
        
        return done;
      }
      #endregion
      
      #region Function Codes

      /// <summary>
      /// These wrappers take 0-based table addresses as they are, unlike GetStatus and the other
      /// flat-address methods, which translate first.
      /// </summary>
      public bool[] ReadCoilStatus( int slave, int address, int count )
      {
        return this.ReadBitStatus( ModbusMasterProtocol.fcReadCoilStatus, slave, address, count );
      }

      public bool[] ReadInputStatus( int slave, int address, int count )
      {
        return this.ReadBitStatus( ModbusMasterProtocol.fcReadInputStatus, slave, address, count );
      }

      public ushort[] ReadInputRegister( int slave, int address, int count )
      {
        return this.ReadRegisterStatus( ModbusMasterProtocol.fcReadInputRegister, slave, address, count );
      }

      public ushort[] ReadHoldingRegister( int slave, int address, int count )
      {
        return this.ReadRegisterStatus( ModbusMasterProtocol.fcReadHoldingRegister, slave, address, count );
      }

      public bool ForceSingleCoil( int slave, int address, bool state )
      {
        // Modbus encodes a coil ON as 0xFF00 and OFF as 0x0000 in the value field.
        return this.WriteSingleRegister( ModbusMasterProtocol.fcForceSingleCoil, slave, address, state ? 0xFF00 : 0x0000 );
      }


      /// <summary>
      /// Vyhodnoceni zda se jedná o výsledek zápisu
      /// </summary>
      /// <param name="slave"></param>
      /// <param name="address"></param>
      /// <param name="data"></param>
      /// <param name="command"></param>
      /// <returns></returns>
      bool test_write_multiple( int fc, int slave, int address, byte[] data, byte[] command )
      {
        bool done = false;

        if( data != null )
        {
          // Replies to FC15 and FC16 echo slave, function, start address and quantity. The full
          // test compares address and quantity (bytes 2 to 5) with the request. A null reply gives
          // false.
          if( TestAdress( slave, data, 0 ))
            if( TestFC( fc, data, 1 ))
            {
              if( !FullTestResponse )
                done = true; 
              else
              {
                if( data[2] == command[2] &&
                    data[3] == command[3] &&
                    data[4] == command[4] &&
                    data[5] == command[5] )
                  done = true;
              }
            }
        }
        return done;
      } 

      public bool ForceMultipleCoils( int slave, int address, bool[] values )
      {
        bool done = false;
        byte[] body = this.Make_WriteMultipleCoils( ModbusMasterProtocol.fcForceMultipleCoils, slave, address, values );
        if( this.Transmit( body ) )
        {
          // The reply is read as six bytes however many coils were written.
          done = test_write_multiple( ModbusMasterProtocol.fcForceMultipleCoils, slave, address, Receive( 6 ), body );
        }
        return done;
      }

      public bool PresetSingleRegister( int slave, int address, int value )
      {
        return this.WriteSingleRegister( ModbusMasterProtocol.fcPresetSingleRegister, slave, address, value );
      }

      public bool PresetMultipleRegisters( int slave, int address, ushort[] values )
      {
        bool done = false;
        byte[] body = this.Make_WriteMultipleRegisters( ModbusMasterProtocol.fcPresetMultipleRegisters, slave, address, values );
        if( this.Transmit( body ))
        {
          done = test_write_multiple( ModbusMasterProtocol.fcPresetMultipleRegisters, slave, address, Receive(6), body);          
        }
        return done;
      }

      #endregion

      #region Read Values

      /// <summary>
      /// Zjištění typu referenční tabulky
      /// DiscreteOutputCoils           0x function code 01, 05    read/write   Output discrete (1 bit), Access at port 0
      /// DiscreteInputContacts         1x function code 02        read only    Input discrete  (1 bit), Access at port 1
      /// AnalogInputRegisters          3x function code 04        read only    Input register (2 bytes), Access at port 3
      /// AnalogOutputHoldingRegisters  4x function code 03, 06    read/write   Output register (2 bytes), Access at port 4
      /// </summary>
      /// <param name="address"></param>
      /// <param name="table_address"></param>
      /// <returns></returns>
      public TableType DecodeTable( int address, out int table_address )
      {
        // Delegates to a copy of the address configuration, which keeps the range order of
        // ModbusAddressConfig.DecodeTable.
        return AddressConfig.DecodeTable( address, out table_address );
      }


      public bool GetStatus( int slave, int address, int count, out bool[] value )
      {
        int fc;
        bool getted = false;
        value = null;

        int table_addr;
        // Turns the flat address into a table and a 0-based address. InvalidTable matches no case,
        // so the method returns false with value null.
        TableType table = DecodeTable( address, out table_addr );
        switch(table)
        {
          case TableType.DiscreteInputContacts:
          case TableType.DiscreteOutputCoils:
            // Bit tables use FC1 or FC2, in one request when count fits MaxReadBits.
            fc = table == TableType.DiscreteOutputCoils ? ModbusMasterProtocol.fcReadCoilStatus : ModbusMasterProtocol.fcReadInputStatus;
            if(count <= MaxReadBits)
            {
              value = this.ReadBitStatus( fc, slave, table_addr, count );
            }
            else
            {
              // Larger reads go in consecutive chunks. With count 4500 and MaxReadBits 2000, it
              // reads 2000 bits at table_addr, 2000 at +2000 and 500 at +4000. Any null or short
              // chunk discards everything read so far.
              value = new bool[count];
              int count_offset = 0;
              while( count_offset < count )
              {
                int read_count = Math.Min( count-count_offset, MaxReadBits );
                bool[] chunk = this.ReadBitStatus( fc, slave, table_addr, read_count );
                if( chunk == null || chunk.Length != read_count )
                {
                  value = null;
                  break;
                }
                else
                {
                  Array.Copy( chunk, 0, value, count_offset, read_count );
                  count_offset  += read_count;
                  table_addr    += read_count;
                }
              }
            }
            getted = value != null;
            break;
          case TableType.AnalogInputRegisters:
          case TableType.AnalogOutputHoldingRegisters:
            // Register tables can also be read as status: each register becomes true when it is
            // nonzero.
            fc = table == TableType.AnalogInputRegisters ? ModbusMasterProtocol.fcReadInputRegister : ModbusMasterProtocol.fcReadHoldingRegister;
            if(count <= MaxReadRegisters)
            {
              ushort[] registers = this.ReadRegisterStatus( fc, slave, table_addr, count );
              if( registers != null )
              {
                value = new bool[registers.Length];
                for( int i = 0; i < registers.Length; i++ )
                  value[i] = registers[i] != 0;

                getted = true;
              }
            }
            else
            {
              // Chunked like the bit path but limited by MaxReadRegisters, with each register
              // mapped to a bool as it is copied.
              value = new bool[count];
              int count_offset = 0;
              while( count_offset < count )
              {
                int read_count = Math.Min( count - count_offset, MaxReadRegisters );
                ushort[] registers = this.ReadRegisterStatus( fc, slave, table_addr, read_count );
                if( registers == null || registers.Length != read_count )
                {
                  value = null;
                  break;
                }
                else
                {
                  for( int i = 0; i < registers.Length; i++ )
                    value[count_offset+i] = registers[i] != 0;

                  count_offset  += read_count;
                  table_addr    += read_count;
                }
              }
              getted = value != null;
            }

            break;
        }
        return getted;
      }

      public bool GetRegister( int slave, int address, int count, out ushort[] value )
      {
        int fc;
        bool getted = false;
        value = null;

        int table_addr;
        TableType table = DecodeTable( address, out table_addr );
        switch(table)
        {
          case TableType.AnalogInputRegisters:
          case TableType.AnalogOutputHoldingRegisters:
            // Register tables use FC4 or FC3, and the values are returned unchanged.
            fc = table == TableType.AnalogInputRegisters ? ModbusMasterProtocol.fcReadInputRegister : ModbusMasterProtocol.fcReadHoldingRegister;
            if( count <= MaxReadRegisters )
            {
              value = this.ReadRegisterStatus( fc, slave, table_addr, count );
            }
            else
            {
              // With count 300 and MaxReadRegisters 125, it reads 125, 125 and 50 registers at
              // increasing table addresses. A null or short chunk makes the whole result null.
              value = new ushort[count];
              int count_offset = 0;
              while( count_offset < count )
              {
                int read_count = Math.Min( count - count_offset, MaxReadRegisters );
                ushort[] chunk = this.ReadRegisterStatus( fc, slave, table_addr, read_count );
                if( chunk == null || chunk.Length != read_count )
                {
                  value = null;
                  break;
                }
                else
                {
                  Array.Copy( chunk, 0, value, count_offset, read_count );
                  count_offset  += read_count;
                  table_addr    += read_count;
                }
              }
            }

            getted = value != null;
            break;
          case TableType.DiscreteInputContacts:
          case TableType.DiscreteOutputCoils:
            // Bit tables can be read as registers, each bit becoming 1 or 0.
            fc = table == TableType.DiscreteOutputCoils ? ModbusMasterProtocol.fcReadCoilStatus : ModbusMasterProtocol.fcReadInputStatus;
            if( count <= MaxReadBits )
            {
              bool[] bits = this.ReadBitStatus( fc, slave, table_addr, count );
              if( bits != null )
              {
                value = new ushort[bits.Length];
                for( int i = 0; i < bits.Length; i++ )
                  value[i] = bits[i] ? (ushort)1 : (ushort)0;
              }
            }
            else
            {
              value = new ushort[count];
              int count_offset = 0;
              while( count_offset < count )
              {
                int read_count = Math.Min( count - count_offset, MaxReadBits );
                bool[] chunk = this.ReadBitStatus( fc, slave, table_addr, read_count );
                if( chunk == null || chunk.Length != read_count )
                {
                  value = null;
                  break;
                }
                else
                {
                  for( int i = 0; i < read_count; i++ )
                    value[count_offset+i] = chunk[i] ? (ushort)1 : (ushort)0;

                  count_offset  += read_count;
                  table_addr    += read_count;
                }
              }
            }

            // True only when a complete array was obtained, either from the single request or from
            // every chunk.
            getted = value != null;
            break;
        }
        return getted;
      }
      #endregion

      #region Write Values

      /// <summary>
      /// Zapis dat
      /// V závislosti na zvolené velikosti registru ukládá pole bool bitově nebo pole ushort 16 bitově
      /// </summary>
      /// <param name="slave"></param>
      /// <param name="address"></param>
      /// <param name="values"></param>
      /// <returns></returns>
      public bool SetStatus( int slave, int address, bool[] values )
      {
        bool done = false;
        int table_addr;
        // Only coils and holding registers are writable. Input tables and InvalidTable match no
        // case and return false.
        switch( DecodeTable( address, out table_addr ) )
        {
          case TableType.DiscreteOutputCoils:
            // && binds tighter than ||. The single-write function is used when exactly one value
            // is written and it is allowed, or whenever the multiple-write function is disabled.
            // Each value then goes in its own request at increasing addresses, and the first
            // failure stops the loop.
            if( values.Length == 1 && !DisableForceSingleCoil || DisableForceMultipleCoils )
            {
              for( int i = 0; i < values.Length; i++ )
              {
                done = ForceSingleCoil( slave, table_addr++, values[i] );
                if( !done )
                  break;
              }
            }
            else
            {
              // Fewer than MaxWriteBits values go in one FC15 request. From MaxWriteBits on, they
              // are sent in chunks of MaxWriteBits, so 3000 coils with a limit of 1968 give 1968
              // then 1032.
              if( values.Length < MaxWriteBits )
              {
                done = ForceMultipleCoils( slave, table_addr, values );
              }
              else
              {
                int count_offset = 0;
                bool[] chunk = new bool[MaxWriteBits];
                while( count_offset < values.Length )
                {
                  int write_count = Math.Min( values.Length - count_offset, MaxWriteBits );
                  // The chunk array is reallocated only for a shorter last chunk, because
                  // Make_WriteMultipleCoils takes the quantity from the array length.
                  if( write_count != chunk.Length )
                    chunk = new bool[write_count];
                  Array.Copy( values, count_offset, chunk, 0, write_count );
                  done = ForceMultipleCoils( slave, table_addr, chunk );
                  if( !done )
                    break; 
                  count_offset  += write_count;
                  table_addr    += write_count;
                }
              }
            }
            break;
          case TableType.AnalogOutputHoldingRegisters:
            if( values.Length == 1 && !DisableForceSingleRegister || DisableForceMultipleRegisters )
            {
              for( int i = 0; i < values.Length; i++ )
              {
                // A bool written to a holding register becomes 1 or 0.
                done = PresetSingleRegister( slave, table_addr++, values[i] ? 1 : 0 );
                if( !done )
                  break;
              }
            }
            else
            {
              // Same threshold rule as for coils, using MaxWriteRegisters. The bools are converted
              // to 1/0 registers before FC16.
              if( values.Length < MaxWriteRegisters )
              {
                ushort[] buff = new ushort[values.Length];
                for( int i = 0; i < values.Length; i++ )
                  buff[i] = values[i] ? (ushort)1 : (ushort)0;
                done = PresetMultipleRegisters( slave, table_addr, buff );
              }
              else
              {
                int count_offset = 0;
                ushort[] chunk = new ushort[this.MaxWriteRegisters];
                while( count_offset < values.Length )
                {
                  int write_count = Math.Min( values.Length - count_offset, MaxWriteRegisters );
                  if( write_count != chunk.Length )
                    chunk = new ushort[write_count];
                  for( int i = 0; i < write_count; i++ )
                    chunk[i] = values[count_offset+i]?(ushort)1:(ushort)0;
                  done = PresetMultipleRegisters( slave, table_addr, chunk );
                  if( !done )
                    break; 
                  count_offset  += write_count;
                  table_addr    += write_count;
                }
              }      
            }       
            break;
        }
        return done;
      }

      /// <summary>
      /// Zapis dat
      /// V závislosti na zvolené velikosti registru ukládá pole bool bitově nebo pole ushort 16 bitově
      /// </summary>
      /// <param name="slave"></param>
      /// <param name="address"></param>
      /// <param name="values"></param>
      /// <returns></returns>
      public bool SetRegister( int slave, int address, ushort[] values )
      {
        bool done = false;
        int table_addr;
        // Mirror of SetStatus for ushort values, with the same choice between single and multiple
        // writes.
        switch( DecodeTable( address, out table_addr ) )
        {
          case TableType.DiscreteOutputCoils:
            if( values.Length == 1 && !DisableForceSingleCoil || DisableForceMultipleCoils )
            {
              for( int i = 0; i < values.Length; i++ )
              {
                // A coil is switched on by any nonzero value.
                done = ForceSingleCoil( slave, table_addr++, values[i] != 0 );
                if( !done )
                  break;
              }
            }
            else
            {
              if( values.Length < MaxWriteBits )
              {
                bool[] buff = new bool[values.Length];
                for( int i = 0; i < values.Length; i++ )
                  buff[i] = values[i] != 0;
                done = ForceMultipleCoils( slave, table_addr, buff );
              }
              else
              {
                int count_offset = 0;
                bool[] chunk = new bool[MaxWriteBits];
                while( count_offset < values.Length )
                {
                  int write_count = Math.Min( values.Length - count_offset, MaxWriteBits );
                  if( write_count != chunk.Length )
                    chunk = new bool[write_count];

                  for( int i = 0; i < write_count; i++ )
                    chunk[i] = values[count_offset+i] != 0;

                  done = ForceMultipleCoils( slave, table_addr, chunk );
                  if( !done )
                    break; 
                  count_offset  += write_count;
                  table_addr    += write_count;
                }
              }      
            }
            break;
          case TableType.AnalogOutputHoldingRegisters:
            if( values.Length == 1 && !DisableForceSingleRegister || DisableForceMultipleRegisters )
            {
              for( int i = 0; i < values.Length; i++ )
              {
                // Register values reach the request unchanged as 16-bit values.
                done = PresetSingleRegister( slave, table_addr++, values[i] );
                if( !done )
                  break;
              }
            }
            else
            {
              // Fewer than MaxWriteRegisters values go in one FC16 request. Longer arrays are
              // copied into chunks of MaxWriteRegisters written to consecutive addresses, stopping
              // at the first failure.
              if( values.Length < this.MaxWriteRegisters )
              {
                done = PresetMultipleRegisters( slave, table_addr, values );
              }
              else
              {
                int count_offset = 0;
                ushort[] chunk = new ushort[this.MaxWriteRegisters];
                while( count_offset < values.Length )
                {
                  int write_count = Math.Min( values.Length - count_offset, MaxWriteRegisters );
                  if( write_count != chunk.Length )
                    chunk = new ushort[write_count];
                  Array.Copy( values, count_offset, chunk, 0, write_count );

                  done = PresetMultipleRegisters( slave, table_addr, chunk );
                  if( !done )
                    break; 
                  count_offset  += write_count;
                  table_addr    += write_count;
                }
              }
            }       
            break;
        }
        return done;
      }
      #endregion 

      #region Decoders
      /// <summary>
      /// Compares only the low byte of slave with the byte at offset. A mismatch is logged at
      /// verbose level, and a reply too short to hold the byte is logged as a warning; both return
      /// false.
      /// </summary>
      bool TestAdress( int slave, byte[] data, int offset )
      {
        bool done = false;
        if( data.Length > offset )
        {
          if( ((byte)slave) == data[offset] )
            done = true;
          else
            Log.Write( LogType.Verbose, string.Format( "Chybna adresa modbus zarizeni {0}, ocekavana {1}", data[offset], slave ));
        }
        else
          Log.Write( LogType.Warning, string.Format( "Kratka data pri testu adresy. Pozadovano {0}, delka {1}", offset+1, data.Length ));

        return done;
      }

      /// <summary>
      /// An exception reply has the high bit of the function code set, so it fails this check.
      /// </summary>
      bool TestFC( int fc, byte[] data, int offset )
      {
        bool done = false;
        if( data.Length > offset )
        {
          if( ((byte)fc) == data[offset] )
            done = true;
          else
            Log.Write( LogType.Verbose, string.Format( "Neocekavany kod modbus funkce {0}, ocekavany {1}", data[offset], fc ));
        }
        else
          Log.Write( LogType.Warning, string.Format( "Kratka data pri testu funkce. Pozadovano {0}, delka {1}", offset+1, data.Length ));

        return done;
      }

      protected virtual bool[] DecodeBitStatus( int slave, int fc, byte[] data, int offset, int coil_count )
      {
        if( !TestAdress( slave, data, offset ))
          return null;

        if( !TestFC( fc, data, offset+1 ))
          return null;

        // The reply must hold slave, function, byte count and (coil_count+7)/8 data bytes, and its
        // byte count field times 8 must cover coil_count.
        int coil_bytes = (coil_count + 7) >> 3;
        if( data.Length < offset + 3 + coil_bytes )
        {
          Log.Write( LogType.Warning, string.Format( "Kratka data ve zprave modbus. Pozadovano {0}, delka {1}", offset + 3 + coil_bytes, data.Length ));
          return null;
        }

        int coil_counted = 8 * data[offset+2];

        if( coil_counted < coil_count )
        {
          Log.Write( LogType.Warning, string.Format( "Malo vysledku ve zprave modbus {0}, ocekavano {1}", coil_counted, coil_count ));
          return null;
        }

        bool[] coils = new bool[coil_count];

        // Bits are unpacked lowest bit first. For 10 coils, data 01 01 02 CD 01 gives
        // 1,0,1,1,0,0,1,1 from 0xCD and 1,0 from 0x01.
        offset += 3;
        for( int i = 0; i < coil_count; i++ )
          coils[i] = (data[ offset + (i >> 3)] & (1 << (i & 7))) != 0;
        return coils;
      }

      protected virtual ushort[] DecodeRegisterStatus( int  slave, int fc, byte[] data, int offset, int reg_count )
      {
        if( !TestAdress( slave, data, offset ))
          return null;

        if (!TestFC( fc, data, offset+1 ))
          return null;

        if( data.Length < offset + 3 + 2*reg_count )
        {
          Log.Write( LogType.Warning, string.Format( "Kratka data ve zprave modbus. Pozadovano {0}, delka {1}", offset + 3 + 2*reg_count, data.Length ));
          return null;
        }

        // The byte count field halved gives the number of registers in the reply, and fewer than
        // requested is rejected.
        int reg_counted = data[offset+2] >> 1;
        if( reg_counted < reg_count )
        {
          Log.Write( LogType.Warning, string.Format( "Malo vysledku ve zprave modbus {0}, ocekavano {1}", reg_counted, reg_count ));
          return null;
        }

        ushort[] reg = new ushort[reg_count];

        offset += 3;
        // Each register is big-endian, so reply 01 03 04 00 0A 01 02 yields 10 and 258.
        for( int i = 0; i < reg_count; i++, offset += 2 )
          reg[i] = (ushort)((data[offset]<<8) | data[offset+1]);

        return reg;
      }
      #endregion

    }

    public class ModbusRTUMasterProtocol:ModbusMasterProtocol
    {
      /// <summary>
      /// One CRC calculator shared by every RTU instance.
      /// </summary>
      static CRC Checksum = CRC.CreateMODBUS();

      /// <summary>
      /// Inserts provider=SERIAL_PORT at the front when none was configured.
      /// </summary>
      protected static StringUtils.ConfigParams DefaultConfig( StringUtils.ConfigParams param )
      {
        if( !param.ContainsKey( "provider" ) )
          param.Insert(0, "provider", "SERIAL_PORT" );
        return param;
      }

      /// <summary>
      /// Holds the reply bytes of one Receive call and is cleared at its start.
      /// </summary>
      ByteBuffer ReceiveBuffer = new ByteBuffer();

      public ModbusRTUMasterProtocol( StringUtils.ConfigParams param, bool create_provider = true )
        : base(DefaultConfig(param), create_provider )
      {
      }

      public ModbusRTUMasterProtocol( string cfg_str, bool create_provider = true )
        : this( StringUtils.ConfigParams.Create( cfg_str ), create_provider )
      {
      }

      /// <summary>
      /// Provede zabalení packetu pro MODBUS RTU
      /// </summary>
      /// <param name="data"></param>
      /// <returns></returns>
      public override byte[] MakePacket( byte[] data )
      {
        // doplneni CRC
        byte[] packet = new byte[data.Length + 2];
        Array.Copy( data, packet, data.Length );
        uint chksum = Checksum.BufferChecksum( data );
        // The CRC is appended low byte first.
        packet[data.Length] = (byte)chksum;
        packet[data.Length + 1] = (byte)(chksum >> 8);

        return packet;
      }

      public override byte[] Receive( int data_size )
      {
        byte[] body = null;
        ReceiveBuffer.Clear();

        // Waits for the body plus two CRC bytes. An empty or null chunk from Communication.Receive
        // ends the wait, and a short buffer then returns null.
        while( ReceiveBuffer.Count < (data_size + 2) )
        {
          byte[] data = this.Communication.Receive(1.0);
          if( data == null || data.Length == 0 )
            break;

          ReceiveBuffer.Write( data );

          // An exception reply has the high bit of the function code set and carries only slave,
          // function, exception code and CRC. The expected body therefore shrinks to 3 bytes, so
          // the loop stops waiting for a longer answer.
          if( ReceiveBuffer.Count >= 5 && (ReceiveBuffer[1] & 128) == 128 )
            data_size = 3;
        }

        if( ReceiveBuffer.Count < data_size + 2 )
          return body;

        byte[] buffer = ReceiveBuffer.GetInternalBuffer();

        // The CRC over the first data_size bytes is compared with the two bytes after them, and
        // anything further is ignored. The result is the body without CRC. An exception body then
        // fails TestFC in the decoders.
        uint chksum = Checksum.BufferChecksum( buffer, 0, data_size );

        if( buffer[data_size] == (byte)(chksum) && buffer[data_size + 1] == (byte)(chksum>>8) )
        {
          body = ReceiveBuffer.ToArray( 0, data_size );
        }
        return body;
      }

      public override bool Transmit( byte[] command )
      {
        byte[] packet = MakePacket( command );

        // Returns true without looking at the outcome of Communication.Transmit.
        Communication.Transmit( packet, packet.Length, ReceiveTimeout );

        return true;
      }
    }

    public class ModbusTCPMasterProtocol:ModbusMasterProtocol
    {
      protected static StringUtils.ConfigParams DefaultConfig( StringUtils.ConfigParams param )
      {
        // Port 502 is the standard Modbus TCP port. Provider TCP_CLIENT goes first when none was
        // given.
        if( !param.ContainsKey( "port" ) )
          param.Add( "port", "502" );
        
        if( !param.ContainsKey( "provider" ) )
          param.Insert(0, "provider", "TCP_CLIENT" );

        return param;
      }

      public ModbusTCPMasterProtocol( StringUtils.ConfigParams param, bool create_provider = true )
        : base( DefaultConfig( param ), create_provider )
      {
      }

      public ModbusTCPMasterProtocol( string cfg_str, bool create_provider = true )
        : this( StringUtils.ConfigParams.Create( cfg_str ), create_provider )
      {
      }
      /// <summary>
      /// Incremented for each built packet and wrapping from 65535 to 0. Receive accepts only a
      /// frame that carries the current value.
      /// </summary>
      ushort TransactionID;
      /// <summary>
      /// Not cleared between calls, so bytes that arrive after a complete frame stay here for the
      /// next Receive.
      /// </summary>
      ByteBuffer ReceiveBuffer = new ByteBuffer();

      public override byte[] MakePacket( byte[] data )
      {
        // Each request gets a new transaction number, so a reply to an earlier request no longer
        // matches.
        this.TransactionID++;

        byte[] fullbody = new byte[6+data.Length];

        fullbody[0] = (byte)(TransactionID>>8);
        fullbody[1] = (byte)TransactionID;
        fullbody[2] = 0;
        fullbody[3] = 0;

        // The MBAP header holds the transaction number, protocol identifier 0 and the length of
        // data, which already starts with the slave address used as unit identifier. A six-byte
        // read request with transaction 1 gets 00 01 00 00 00 06.
        fullbody[4] = (byte)(data.Length>>8);
        fullbody[5] = (byte)data.Length;

        data.CopyTo(fullbody, 6 );

        return fullbody;
      }

      public override bool Transmit( byte[] command )
      {
        byte[] packet = MakePacket( command );

        Communication.Transmit( packet, packet.Length, ReceiveTimeout );

        return true;
      }

      public override byte[] Receive( int data_size )
      {
        for( ; ; )
        {
          int count = ReceiveBuffer.Count;
          // A frame is handled only when its six header bytes and the body length they announce
          // are all buffered; otherwise more data is read.
          if( count >= 6 )
          {
            // delka tcp packetu
            int body_len = ReceiveBuffer.Get_Int16( 4 );
            // pokud je cela delka, tak zpracuj
            if( (body_len + 6) <= count )
            {
              bool bad = false;
              // identifikace transakce
              if( TransactionID != ReceiveBuffer.Get_UInt16( 0 ))
                bad = true;
              // identifkace protokolu
              if( ReceiveBuffer.Get_UInt16( 2 ) != 0 )
                bad = true;
              // uloz body
              byte[] body = bad ? null : ReceiveBuffer.ToArray( 6, body_len ); 

              // The frame is removed whether it was accepted or not, so the next one starts at
              // index 0.
              ReceiveBuffer.Remove( 0, body_len + 6 );

              // a frame of another transaction (a late reply) is dropped and reading goes on
              if( !bad )
                return body;
              continue;
            }
          }

          byte[] data = this.Communication.Receive( 1.0 );
          // A null chunk ends with null. The expected length comes from the header, not from
          // data_size.
          if( data == null )
            return null;

          ReceiveBuffer.WriteIndex = ReceiveBuffer.Count; // restore writeIndex
          ReceiveBuffer.Write( data );
        }
      }
    }

    
}
