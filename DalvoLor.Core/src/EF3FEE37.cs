public partial class EF3FEE37
{
    private void ot()
    {
        // The first pop is the top of the stack. Swapping these two pops reverses which value
        // receives the other.
        BD8E8EB9 target = nd.AB8F7D24();
        BD8E8EB9 source = nd.AB8F7D24();
        target.A29ED02B(source);
        // Operands must be read in encoded order: int, short, then byte.
        int value = nb.D3A0E6A9();
        BD8E8EB9 wrapped = new A9281D9C(agz(value));
        short slot = nb.F49A2C0B();
        nd.ayj(slot, wrapped);
        byte next = nb.DC1E683A();
        nd.ayi(new w(next));
    }

    private void ou()
    {
        BD8E8EB9 right = nd.AB8F7D24();
        // Complementing both operands and ANDing gives NOR, so 0b0101 and 0b0011 become ~0b0111.
        uint leftBits = ~nd.AB8F7D24().awe();
        uint rightBits = ~right.awe();
        nd.ayi(new ac((int)(leftBits & rightBits)));
        short slot = nb.boi();
        BD8E8EB9 local = nd.A7A58D82(slot);
        nd.ayi(local.avo());
    }

    private void BB24971B()
    {
        BD8E8EB9 right = nd.AB8F7D24();
        // NOR plus one is the two's-complement negation of left OR right. For example, 5 and 2
        // give 7, so -7 is pushed.
        uint leftBits = ~nd.AB8F7D24().awe();
        uint rightBits = ~right.awe();
        BD8E8EB9 masked = new ac((int)(leftBits & rightBits));
        byte one = 1;
        BD8E8EB9 oneValue = new w(one);
        uint maskedBits = masked.awe();
        uint oneBits = oneValue.awe();
        nd.ayi(new ac((int)(maskedBits + oneBits)));
        short slot = nb.F49A2C0B();
        BD8E8EB9 local = nd.A7A58D82(slot);
        nd.ayi(local.avo());
        int constant = nb.D3A0E6A9();
        nd.ayi(new ac(constant));
    }

    private void ov()
    {
        nd.AB8F7D24();
    }

    private void ow()
    {
        short value = nb.CC8CDF0C();
        nd.ayi(new aa(value));
    }

    private void ox()
    {
        BD8E8EB9 right = nd.AB8F7D24();
        double left = nd.AB8F7D24().awj();
        double rightValue = right.awj();
        nd.ayi(new dy(left * rightValue));
    }

    private void FBB4E420()
    {
        BD8E8EB9 right = nd.AB8F7D24();
        uint leftBits = ~nd.AB8F7D24().awe();
        uint rightBits = ~right.awe();
        nd.ayi(new ac((int)(leftBits | rightBits)));
        short slot = nb.boi();
        BD8E8EB9 local = nd.A7A58D82(slot);
        nd.ayi(local.avo());
    }

    private void FE8ABB83()
    {
        int value = nb.bno();
        nd.ayi(new A9281D9C(agz(value)));
    }

    private void oy()
    {
        short slot = nb.F49A2C0B();
        BD8E8EB9 local = nd.A7A58D82(slot);
        BD8E8EB9 value = local.avo();
        byte zero = 0;
        BD8E8EB9 zeroValue = new w(zero);
        BD8E8EB9 pair = new q(value.avr(), zeroValue.awf());
        nd.ayi(pair.avp());
    }

    private void ED11FD0D()
    {
        short slot = nb.bnk();
        BD8E8EB9 value = nd.AB8F7D24();
        nd.ayj(slot, value);
        int next = nb.D58404A4();
        nd.ayi(new A9281D9C(agz(next)));
    }

    private void oz()
    {
        // With do-while, a zero count wraps to 255 after the first pass, so 256 locals are pushed.
        byte count = nb.DC1E683A();
        do
        {
            short slot = nb.F49A2C0B();
            BD8E8EB9 local = nd.A7A58D82(slot);
            nd.ayi(local.avo());
            count = (byte)(count - 1);
        }
        while (count != 0);

        BD8E8EB9 right = nd.AB8F7D24();
        uint leftBits = ~nd.AB8F7D24().awe();
        uint rightBits = ~right.awe();
        BD8E8EB9 first = new ac((int)(leftBits & rightBits));
        // This is NOR of the third value with the first NOR, which equals (a | b) & ~c.
        uint otherBits = ~nd.AB8F7D24().awe();
        uint firstBits = ~first.awe();
        BD8E8EB9 result = new ac((int)(otherBits & firstBits));
        short target = nb.F49A2C0B();
        nd.ayj(target, result);
    }

    private void D8B30988()
    {
        double value = nd.AB8F7D24().awj();
        // The conversion runs before the range test, so the flag is the only sign that the value
        // did not fit.
        ulong converted = (ulong)(long)value;
        // NaN fails both comparisons and is flagged. The lower bound admits -2^63; the upper bound
        // excludes 2^63.
        bool outOfRange = !(value > -9.223372036854778e+18) || !(value < 9.223372036854776e+18);
        nd.ayi(new F8949107(new cx((long)converted), outOfRange ? -1631766010 : 0));
    }

    private void pa()
    {
        BD8E8EB9 right = nd.AB8F7D24();
        ulong leftBits = ~nd.AB8F7D24().C5AC4008();
        ulong rightBits = ~right.C5AC4008();
        nd.ayi(new cx((long)(leftBits & rightBits)));
    }

    private void pb()
    {
        short slot = -3;
        BD8E8EB9 local = nd.A7A58D82(slot);
        nd.ayi(local.avo());
        slot = nb.bns();
        local = nd.A7A58D82(slot);
        nd.ayi(local.avo());
    }
}
