/*
 * Handlers that read operands through nb and move values through nd. AB8F7D24 yields a value, and
 * its result is dropped where unused; ayi hands a value back, ayj stores one at a short index, and
 * A7A58D82 fetches one. Several bodies fuse two steps into one, so the order of reads from nb
 * within each body is part of its behavior.
 */
using System;

public partial class EF3FEE37
{
  private void adn()
  {
    byte operand = this.nb.A896C2AC();
    this.nd.ayi(new w(operand));
    int token = this.nb.FE909C2D();
    this.nd.ayi(new A9281D9C(this.agz(token)));
  }
  
  
  private void ado()
  {
    // The first value is dropped before the index is read and the store is made.
    this.nd.AB8F7D24();
    short index = this.nb.bnk();
    BD8E8EB9 value = this.nd.AB8F7D24();
    this.nd.ayj(index, value);
    index = this.nb.bnk();
    value = this.nd.A7A58D82(index);
    this.nd.ayi(value.avo());
    value = this.nd.A7A58D82(-1);
    BD8E8EB9 copy = value.avo();
    // By De Morgan, ~a & ~b equals ~(a | b), a NOR; with a=12 and b=10 the result is ~14, or -15
    // as an int.
    uint left = ~this.nd.AB8F7D24().awe();
    uint right = ~copy.awe();
    this.nd.ayi(new ac((int)(left & right)));
  }
  
  
  private void F31B59A8()
  {
    BD8E8EB9 type = this.nd.AB8F7D24();
    BD8E8EB9 target = this.nd.AB8F7D24();
    // The cast throws InvalidCastException when avr() returns anything other than a Type.
    this.nd.ayi(target.awg((Type)type.avr()));
    int token = this.nb.D3A0E6A9();
    this.nd.ayi(new A9281D9C(this.agz(token)));
  }
  
  
  private void adp()
  {
    short index = this.nb.bni();
    BD8E8EB9 local = this.nd.A7A58D82(index);
    BD8E8EB9 copy = local.avo();
    // ~a | ~b equals ~(a & b), a 64-bit NAND; with a=12 and b=10 the result is ~8.
    ulong left = ~this.nd.AB8F7D24().C5AC4008();
    ulong right = ~copy.C5AC4008();
    this.nd.ayi(new cx((long)(left | right)));
  }
  
  
  private void adq()
  {
    BD8E8EB9 b;
    short c = this.nb.boh();
    b = this.nd.AB8F7D24();
    this.nd.ayj(c, b);
  }
  
  
  private void adr()
  {
    short index = this.nb.F49A2C0B();
    BD8E8EB9 local = this.nd.A7A58D82(index);
    BD8E8EB9 copy = local.avo();
    uint left = ~this.nd.AB8F7D24().awe();
    uint right = ~copy.awe();
    this.nd.ayi(new ac((int)(left & right)));
  }
  
  
  private void ads()
  {
    short a = this.nb.boi();
    BD8E8EB9 b = this.nd.AB8F7D24();
    this.nd.ayj(a, b);
    // A second value is taken after the store, and its result is dropped.
    this.nd.AB8F7D24();
  }
  
  
  private void adt()
  {
    int a;
    a = this.nb.bnj();
    this.nd.ayi(new A9281D9C(this.agz(a)));
  }
  
  
  private void adu()
  {
    byte operand = this.nb.FE31DF97();
    BD8E8EB9 constant = new w(operand);
    uint left = this.nd.AB8F7D24().awe();
    uint right = constant.awe();
    // The unsigned sum wraps in C#'s default unchecked context, so 0xFFFFFFFF + 1 gives 0.
    this.nd.ayi(new ac((int)(left + right)));
    short index = this.nb.bns();
    BD8E8EB9 local = this.nd.A7A58D82(index);
    this.nd.ayi(local.avo());
  }
  
  
  private void adv()
  {
    // The first value is dropped, then each of the three indexed reads passes avo() of the local
    // to ayi rather than the local itself.
    this.nd.AB8F7D24();
    short index = this.nb.bnk();
    BD8E8EB9 local = this.nd.A7A58D82(index);
    this.nd.ayi(local.avo());
    index = this.nb.bnk();
    local = this.nd.A7A58D82(index);
    this.nd.ayi(local.avo());
    index = this.nb.bnk();
    local = this.nd.A7A58D82(index);
    this.nd.ayi(local.avo());
  }
  
  
  private void A88C3EB4()
  {
    short index = this.nb.F49A2C0B();
    BD8E8EB9 local = this.nd.A7A58D82(index);
    BD8E8EB9 copy = local.avo();
    uint left = ~this.nd.AB8F7D24().awe();
    uint right = ~copy.awe();
    BD8E8EB9 combined = new ac((int)(left & right));
    // Since combined holds ~(x | y), this result equals ~z | x | y.
    left = ~this.nd.AB8F7D24().awe();
    right = ~combined.awe();
    this.nd.ayi(new ac((int)(left | right)));
    index = this.nb.F49A2C0B();
    local = this.nd.A7A58D82(index);
    this.nd.ayi(local.avo());
  }
  
  private void adw()
  {
    BD8E8EB9 b;
    short c = this.nb.bnr();
    b = this.nd.AB8F7D24();
    this.nd.ayj(c, b);
  }
  
  private void FB185414()
  {
    BD8E8EB9 shift = this.nd.AB8F7D24();
    ulong value = this.nd.AB8F7D24().C5AC4008();
    int count = shift.awf();
    // Masking with 63 keeps the count in 0..63, so a count of 65 shifts by 1.
    BD8E8EB9 shifted = new cx((long)(value >> (count & 63)));
    value = this.nd.AB8F7D24().C5AC4008();
    ulong other = shifted.C5AC4008();
    // The 64-bit sum wraps on overflow, like the 32-bit sum in adu.
    this.nd.ayi(new cx((long)(value + other)));
  }
  
  
  private void adx()
  {
    int token = this.nb.D58404A4();
    this.nd.ayi(new A9281D9C(this.agz(token)));
    byte operand = this.nb.bnq();
    BD8E8EB9 constant = new w(operand);
    token = this.nb.D58404A4();
    BD8E8EB9 member = new A9281D9C(this.agz(token));
    // A dt is built from member.avr() and this instance, and A29ED02B then receives the byte
    // constant wrapped in w.
    BD8E8EB9 target = new dt(member.avr(), this);
    target.A29ED02B(constant);
  }
  
}
