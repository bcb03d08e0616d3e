public partial class EF3FEE37 {
    private unsafe void amx() {
        short zero = 0;
        long bits = nb.bne();
        if (1430302825 + zero != 0) {
            // The pointer cast reuses the raw 64 bits rather than converting the number, so
            // 0x3FF0000000000000 becomes 1.0; the guard above is never zero, so this push always
            // happens.
            nd.ayi(new EF3FEE37.dy(*(double*)(&bits)));
        }
    }
    private void ana() {
        float divisor, dividend;
        // The first pop is the divisor because the right operand was pushed last; popping in the
        // other order would give the reversed remainder.
        EF3FEE37.BD8E8EB9 top = nd.AB8F7D24();
        dividend = nd.AB8F7D24().awk();
        divisor = top.awk();
        nd.ayi(new EF3FEE37.ch(dividend % divisor));
    }
    private void C48E16BA() {
        EF3FEE37.BD8E8EB9 left;
        EF3FEE37.BD8E8EB9 right = nd.AB8F7D24();
        uint state = 0u;
        // With state at zero both guards always hold, so left is always popped and the combined
        // result pushed.
        if (4280808463u - (773848991u ^ state) > (117369831u ^ state)) {
            left = nd.AB8F7D24();
            if (~(3860427931u > state ? 1 : 0) != 0) {
                nd.ayi(EF3FEE37.dd.C814FC01(left, right));
            }
        }
    }
    private void anf() {
        short index = nb.bnk();
        nd.ayi(new EF3FEE37.aa(index));
    }
    private void FF12B016() {
        int shift;
        byte mask = 0;
        EF3FEE37.BD8E8EB9 top = nd.AB8F7D24();
        int value = nd.AB8F7D24().awf();
        shift = top.awf();
        // Mask always works out to zero here.
        mask = (byte)((int)(950683165u ^ mask % (uint)~mask) & mask / ~mask);
        // With mask zero this reduces to shift & 31, so a shift of 33 moves value by 1.
        nd.ayi(new EF3FEE37.ac(value << (shift & (mask << (mask >> mask)) % ~mask - -31)));
    }
    private void EE2AB581() {
        long value;
        short state;
        do {
            value = nb.bnd();
            state = -19343;
            // With state fixed, the loop condition leaves a nonzero remainder, so the body runs
            // exactly once.
            nd.ayi(new EF3FEE37.cx(value));
        } while ((uint)((state >> -290343769 * state) + state * state) % (uint)(state - state ^ -337508914) == 0u);
    }
}
