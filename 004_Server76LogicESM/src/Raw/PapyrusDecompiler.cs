using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Server76.Logic.ESM.Raw;

// PapyrusDecompiler -- best-effort Papyrus source reconstruction from the engine byte code.
//
// A compiled .pex is opcode form (CALLMETHOD, JMPF, RETURN, ...) with every expression decomposed
// into value slots like ::temp0. This rebuilds each function into a Papyrus-style listing:
//   - every write to a ::temp slot is remembered and inlined into its single use, so an expression
//     that the compiler spread over several instructions comes back as one expression;
//   - the ::nonevar / ::tempN locals are elided;
//   - branches are structured back into While / If / Else (a conditional whose body ends with a jump
//     back to the test becomes While, a forward conditional becomes If with an optional Else).
// Output is a source-like listing, NOT guaranteed to compile.
public static class PapyrusDecompiler
{
    /// <summary>
    /// Objects are listed in file order. A failed or partial parse still prints whatever objects
    /// were read, then adds a note at the end.
    /// </summary>
    public static string Decompile(PexFile pex)
    {
        StringBuilder report = new StringBuilder();
        report.AppendLine($"; Decompiled from {pex.SourceFile}");
        report.AppendLine("; Best-effort Papyrus reconstruction (Champollion-style).");
        report.AppendLine();
        foreach (PexObject obj in pex.Objects)
        {
            DecompileObject(report, obj);
        }
        if (!pex.Ok || pex.Error != null)
        {
            report.AppendLine($"; [note] script not fully parsed ({pex.Error}).");
        }
        return report.ToString();
    }

    private static void DecompileObject(StringBuilder sb, PexObject o)
    {
        sb.Append($"ScriptName {o.Name}");
        if (!string.IsNullOrEmpty(o.Parent))
        {
            sb.Append($" extends {o.Parent}");
        }
        sb.AppendLine();
        sb.AppendLine();

        foreach (PexStruct s in o.Structs)
        {
            sb.AppendLine($"Struct {s.Name}");
            foreach (PexNamedType m in s.Members)
            {
                sb.AppendLine($"  {m.Type} {m.Name}");
            }
            sb.AppendLine("EndStruct");
            sb.AppendLine();
        }

        // Object variables (skip the ::temp / ::nonevar machinery)
        foreach (PexNamedType v in o.Variables.Where(v => !v.Name.StartsWith("::")))
        {
            sb.AppendLine($"{v.Type} {v.Name}");
        }
        if (o.Variables.Any(v => !v.Name.StartsWith("::")))
        {
            sb.AppendLine();
        }

        foreach (PexProperty p in o.Properties)
        {
            // An Auto property is a single line with no getter or setter bodies.
            if (p.IsAuto)
            {
                sb.AppendLine($"{p.Type} Property {p.Name} Auto");
                continue;
            }
            sb.AppendLine($"{p.Type} Property {p.Name}");
            if (p.Getter != null)
            {
                DecompileFunction(sb, p.Getter, "  ");
            }
            if (p.Setter != null)
            {
                DecompileFunction(sb, p.Setter, "  ");
            }
            sb.AppendLine("EndProperty");
        }
        if (o.Properties.Count > 0)
        {
            sb.AppendLine();
        }

        foreach (PexState st in o.States)
        {
            // An empty state name is the default state. Its functions print at top level with no
            // State/EndState wrapper.
            bool named = !string.IsNullOrEmpty(st.Name);
            if (named)
            {
                sb.AppendLine($"State {st.Name}");
            }
            foreach (PexFunction f in st.Functions)
            {
                DecompileFunction(sb, f, named ? "  " : "");
            }
            if (named)
            {
                sb.AppendLine("EndState");
            }
        }
    }

    private static void DecompileFunction(StringBuilder sb, PexFunction f, string indent)
    {
        string signature = string.Join(", ", f.Params.Select(p => p.Type + " " + p.Name));
        // A return type that is empty or "None" gets no prefix, so the header reads as a plain
        // "Function".
        string ret = string.IsNullOrEmpty(f.ReturnType) || f.ReturnType == "None" ? "" : f.ReturnType + " ";
        string global = f.IsGlobal ? " Global" : "";
        string native = f.IsNative ? " Native" : "";
        sb.AppendLine($"{indent}{ret}Function {f.Name}({signature}){global}{native}");
        // Native functions have no body, so they print no locals and no EndFunction.
        if (!f.IsNative)
        {
            foreach (PexNamedType l in f.Locals.Where(l => !l.Name.StartsWith("::")))
            {
                sb.AppendLine($"{indent}  {l.Type} {l.Name}");
            }
            // A fresh Body per function keeps pending ::temp expressions from leaking into the
            // next function.
            Body body = new Body(f);
            foreach (string line in body.Decompile())
            {
                sb.AppendLine(line.Length == 0 ? "" : indent + "  " + line);
            }
            sb.AppendLine($"{indent}EndFunction");
        }
        sb.AppendLine();
    }

    // Turns one function's instruction list back into a structured statement listing.
    private sealed class Body
    {
        private readonly PexFunction _f;
        private readonly List<PexInstruction> _c;
        private readonly int[] _target; // absolute index of each jump's target, -1 for non-jumps
        private readonly Dictionary<string, string> _temp = new Dictionary<string, string>(); // pending expression per ::temp slot
        private readonly List<string> _scratch = new List<string>();
        private readonly Dictionary<string, string> _localType; // local/param slot name -> its declared type

        public Body(PexFunction f)
        {
            _f = f;
            _c = f.Code;
            // If a name is both a local and a param, the local's type wins because locals come
            // first. Grouping also keeps ToDictionary from throwing on the duplicate key.
            _localType = f.Locals.Concat(f.Params).GroupBy(l => l.Name).ToDictionary(g => g.Key, g => g.First().Type);
            _target = new int[_c.Count];
            for (int i = 0; i < _c.Count; i++)
            {
                PexInstruction ins = _c[i];
                // Jump offsets are relative to the jump's own index. For jmpt/jmpf, arg 0 is the
                // condition and arg 1 is the offset. Example: jmpf at 4 with offset 3 targets 7.
                _target[i] = ins.Op switch
                {
                    "jmp" => i + IntOf(ins.Args, 0),
                    "jmpt" or "jmpf" => i + IntOf(ins.Args, 1),
                    _ => -1
                };
            }
        }

        /// <summary>
        /// A missing or non-Int arg counts as 0, so such a jump targets itself.
        /// </summary>
        private static int IntOf(PexValue[] a, int i) => i < a.Length && a[i].Kind == PexValKind.Int ? a[i].IntVal : 0;

        public List<string> Decompile()
        {
            List<string> outp = new List<string>();
            try
            {
                Emit(0, _c.Count, "", outp);
            }
            catch (Exception e)
            {
                // Any structuring failure discards the partial output and falls back to the raw
                // instruction list, with every line commented out.
                outp.Clear();
                outp.Add("; <could not structure control flow: " + e.Message + ">");
                foreach (PexInstruction ins in _c)
                {
                    outp.Add(";   " + ins.Op + " " + string.Join(", ", ins.Args.Select(a => a.ToString())));
                }
            }
            return outp;
        }

        private void Emit(int lo, int hi, string ind, List<string> outp)
        {
            int i = lo;
            while (i < hi)
            {
                PexInstruction ins = _c[i];
                if (ins.Op == "jmpf" || ins.Op == "jmpt")
                {
                    (string cond, int bodyStart, int merge) = ReadCondition(i);
                    // The instruction just before the merge point is the last one of the
                    // conditional body.
                    int back = merge - 1;
                    // A backward jump to at or before the test closes a loop. The body runs up to
                    // that jump, and execution resumes at the merge point.
                    if (back >= bodyStart && back < hi && _c[back].Op == "jmp" && _target[back] <= i)
                    {
                        // Loop: the body ends with a jump back to the test; a failed test exits the loop.
                        outp.Add(ind + "While " + cond);
                        Emit(bodyStart, back, ind + "  ", outp);
                        outp.Add(ind + "EndWhile");
                        i = merge;
                        continue;
                    }

                    int bodyEnd = merge;
                    int elseEnd = -1;
                    // A forward jump past the merge point ends the then-branch. The else-branch
                    // runs from the merge point up to that jump's target.
                    if (back >= bodyStart && back < hi && _c[back].Op == "jmp" && _target[back] > merge)
                    {
                        bodyEnd = back;
                        elseEnd = _target[back];
                    }
                    outp.Add(ind + "If " + cond);
                    Emit(bodyStart, bodyEnd, ind + "  ", outp);
                    if (elseEnd >= 0)
                    {
                        outp.Add(ind + "Else");
                        Emit(merge, elseEnd, ind + "  ", outp);
                        i = elseEnd;
                    }
                    else
                    {
                        i = merge;
                    }
                    outp.Add(ind + "EndIf");
                    continue;
                }
                if (ins.Op == "jmp")
                {
                    // A leftover unconditional jump is skipped.
                    i++;
                    continue;
                }
                Statement(ins, ind, outp);
                i++;
            }
        }

        // A Papyrus short-circuit guard chain lowers to chained conditional jumps that all meet at
        // one point. Folding the chain into a single condition keeps every jump target inside the range.
        private (string cond, int bodyStart, int merge) ReadCondition(int j)
        {
            List<(string c, bool jumpIfFalse)> terms = new List<(string, bool)>();
            int k = j;
            string c;
            bool jumpIfFalse;
            int t;
            while (true)
            {
                // Rendering consumes any pending ::temp for the condition, so terms must be read
                // in instruction order.
                c = Render(_c[k].Args[0]);
                jumpIfFalse = _c[k].Op == "jmpf";
                terms.Add((c, jumpIfFalse));
                t = _target[k];
                // The chain stops unless the target lies beyond the next instruction, inside the
                // code, and is itself a conditional jump on the same ::temp slot. A jump on another
                // slot or on a plain variable starts the next If.
                if (t <= k + 1 || t >= _c.Count || (_c[t].Op != "jmpf" && _c[t].Op != "jmpt")
                    || _c[t].Args[0].Ident != _c[k].Args[0].Ident
                    || !(_c[k].Args[0].Ident?.StartsWith("::temp", StringComparison.OrdinalIgnoreCase) ?? false))
                {
                    break;
                }
                for (int m = k + 1; m < t; m++)
                {
                    // The in-between instructions run only to record their ::temp writes for the
                    // next term. Any statements they produce land in _scratch and are never
                    // printed.
                    Statement(_c[m], "", _scratch); // temp-setup work an inlined guard needs, dropped here
                }
                k = t;
            }
            StringBuilder cond = new StringBuilder(terms[0].c);
            for (int n = 1; n < terms.Count; n++)
            {
                // The joiner comes from the previous term's opcode: jmpf gives &&, jmpt gives ||.
                // Example: jmpf a, then jmpf b, yields "a && b".
                cond.Append(terms[n - 1].jumpIfFalse ? " && " : " || ").Append(terms[n].c);
            }
            // The body starts right after the last jump in the chain, and the merge point is that
            // jump's target.
            return (cond.ToString(), k + 1, t);
        }

        private void Statement(PexInstruction ins, string ind, List<string> outp)
        {
            PexValue[] a = ins.Args;
            switch (ins.Op)
            {
                case "iadd": case "fadd": AssignBin(a, "+", outp, ind); break;
                case "isub": case "fsub": AssignBin(a, "-", outp, ind); break;
                case "imul": case "fmul": AssignBin(a, "*", outp, ind); break;
                case "idiv": case "fdiv": AssignBin(a, "/", outp, ind); break;
                case "imod": AssignBin(a, "%", outp, ind); break;
                case "cmp_eq": AssignBin(a, "==", outp, ind); break;
                case "cmp_lt": AssignBin(a, "<", outp, ind); break;
                case "cmp_le": AssignBin(a, "<=", outp, ind); break;
                case "cmp_gt": AssignBin(a, ">", outp, ind); break;
                case "cmp_ge": AssignBin(a, ">=", outp, ind); break;
                case "strcat": AssignBin(a, "+", outp, ind); break;
                case "not": Assign(a[0], "!" + Render(a[1]), outp, ind); break;
                case "ineg": case "fneg": Assign(a[0], "-" + Render(a[1]), outp, ind); break;
                case "assign": Assign(a[0], Render(a[1]), outp, ind); break;
                // cast (result, value): rendered as "value as <declared type of result>".
                case "cast": Assign(a[0], Cast(a[1], a[0]), outp, ind); break;
                // CallMethod (Method, ObjectVar, Result, args...): a void call carrying the NoneVar sentinel as a
                // dummy Result is a bare statement, never an assignment to a fabricated ::NoneVar_var.
                case "callmethod": Call(a[2], Method(a[1], a[0].Ident, a, 3), outp, ind); break;
                case "callstatic": Call(a[2], $"{a[0].Ident}.{a[1].Ident}({Args(a, 3)})", outp, ind); break;
                case "callparent": Call(a[1], $"Parent.{a[0].Ident}({Args(a, 2)})", outp, ind); break;
                case "propget": Assign(a[2], Prop(a[1], a[0].Ident), outp, ind); break;
                case "propset": outp.Add(ind + Prop(a[1], a[0].Ident) + " = " + Render(a[2])); break;
                case "array_length": Assign(a[0], Render(a[1]) + ".Length", outp, ind); break;
                case "array_getelement": Assign(a[0], Render(a[1]) + "[" + Render(a[2]) + "]", outp, ind); break;
                case "array_setelement": outp.Add($"{ind}{Render(a[0])}[{Render(a[1])}] = {Render(a[2])}"); break;
                case "array_create": Assign(a[0], $"new {ElemType(a[0])}[{Render(a[1])}]", outp, ind); break;
                case "array_findelement": Assign(a[1], $"{Render(a[0])}.Find({Render(a[2])}, {Render(a[3])})", outp, ind); break;
                case "array_rfindelement": Assign(a[1], $"{Render(a[0])}.RFind({Render(a[2])}, {Render(a[3])})", outp, ind); break;
                case "is": Assign(a[0], Render(a[1]) + " is " + Render(a[2]), outp, ind); break;
                // PEX struct ops: a struct variable is a record of named members.
                case "struct_get": Assign(a[0], Render(a[1]) + "." + Render(a[2]), outp, ind); break;
                case "struct_set": outp.Add($"{ind}{Render(a[0])}.{Render(a[1])} = {Render(a[2])}"); break;
                case "struct_create": Assign(a[0], "new <struct>", outp, ind); break;
                // A return with no argument, or with None, prints as a bare Return.
                case "return": outp.Add(a.Length == 0 || a[0].IsNone ? ind + "Return" : ind + "Return " + Render(a[0])); break;
                case "nop": break;
                // Unknown opcodes are echoed as a comment line with their raw arguments.
                default: outp.Add($"{ind}; {ins.Op} {string.Join(", ", a.Select(x => x.ToString()))}"); break;
            }
        }

        private string Method(PexValue self, string name, PexValue[] a, int argStart)
        {
            string obj = Render(self);
            string args = Args(a, argStart);
            // Calls on self omit the receiver, as in Papyrus source.
            return obj == "self" ? name + "(" + args + ")" : $"{obj}.{name}({args})";
        }

        private string Prop(PexValue self, string name)
        {
            string obj = Render(self);
            return obj == "self" ? name : obj + "." + name;
        }

        /// <summary>
        /// Math.Max keeps the range empty when there are fewer args than start.
        /// </summary>
        private string Args(PexValue[] a, int start) => string.Join(", ", Enumerable.Range(start, Math.Max(0, a.Length - start)).Select(i => Render(a[i])));

        // A cast yields "value as <type>"; a cast to Bool or to an unknown type renders as its operand.
        private string Cast(PexValue src, PexValue dest)
        {
            string s = Render(src);
            string ty = TypeOf(dest);
            // Casts to Bool are dropped. An untyped destination also yields just the operand.
            return !string.IsNullOrEmpty(ty) && !ty.Equals("Bool", StringComparison.OrdinalIgnoreCase) ? s + " as " + ty : s;
        }

        // The element type behind an array slot (a Type[] -> Type) so array_create can be typed.
        private string ElemType(PexValue dest)
        {
            string ty = TypeOf(dest);
            // A declared type "Int[]" yields "Int". An undeclared slot yields "var", and a
            // non-array type is used as it stands.
            return ty != null && ty.EndsWith("[]") ? ty[..^2] : string.IsNullOrEmpty(ty) ? "var" : ty;
        }

        // The declared type of a local/param slot value; null for a constant or an undeclared slot.
        private string TypeOf(PexValue v) => v.IsIdent && _localType.TryGetValue(v.Ident, out string ty) ? ty : null;

        private void AssignBin(PexValue[] a, string op, List<string> outp, string ind)
        {
            // Binary results are parenthesised only when held for inlining. Example: "(a + b) * c"
            // keeps its grouping.
            Assign(a[0], $"{Render(a[1])} {op} {Render(a[2])}", outp, ind, paren: true);
        }

        private void Assign(PexValue dest, string expr, List<string> outp, string ind, bool paren = false)
        {
            // A non-identifier destination, such as a constant, produces no output.
            if (!dest.IsIdent)
            {
                return;
            }
            string name = dest.Ident;
            // The NoneVar sentinel (any case) is dropped. Only a "::temp" slot is held as a pending
            // expression; other "::" names (property backing variables) are assigned.
            if (name.Equals("::NoneVar", StringComparison.OrdinalIgnoreCase))
            {
                return; // the value is discarded
            }
            if (name.StartsWith("::temp", StringComparison.OrdinalIgnoreCase))
            {
                // A second write to the same slot before it is read replaces the first value.
                _temp[name] = paren ? "(" + expr + ")" : expr; // a value result the later expression consumes
                return;
            }
            outp.Add(ind + Render(dest) + " = " + expr);
        }

        // A call whose result lands in a real variable is an assignment. The opcode still carries a
        // result slot (NoneVar) for a void call, which is a bare statement.
        private void Call(PexValue dest, string callExpr, List<string> outp, string ind)
        {
            if (!dest.IsIdent || dest.Ident.Equals("::NoneVar", StringComparison.OrdinalIgnoreCase))
            {
                // A non-identifier destination is also treated as a void call.
                outp.Add(ind + callExpr); // void call, or its result is discarded (a `call(...)` statement)
                return;
            }
            string name = dest.Ident;
            if (name.StartsWith("::temp", StringComparison.OrdinalIgnoreCase))
            {
                // Call results are held without parentheses, since a call expression already binds
                // tightly.
                _temp[name] = callExpr; // result feeds a following expression
                return;
            }
            outp.Add(ind + Render(dest) + " = " + callExpr);
        }

        // Resolve an operand: inline a pending ::temp, render the NoneVar sentinel as None, and strip
        // the "::" prefix and "_var" suffix from a ::name_var slot.
        private string Render(PexValue v)
        {
            if (v.IsIdent && _temp.TryGetValue(v.Ident, out string pending))
            {
                // Each pending expression is inlined only once. A later read of the same slot
                // renders the raw slot name.
                _temp.Remove(v.Ident);
                return pending;
            }
            if (v.IsIdent)
            {
                string id = v.Ident;
                if (id.Equals("::NoneVar", StringComparison.OrdinalIgnoreCase))
                {
                    return "None";
                }
                // The length check leaves at least one character between "::" and "_var". Example:
                // "::count_var" becomes "count".
                if (id.StartsWith("::") && id.EndsWith("_var") && id.Length > 6)
                {
                    return id[2..^4];
                }
            }
            // Constants and other identifiers fall back to the value's own text form.
            return v.ToString();
        }
    }
}
