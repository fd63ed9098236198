/*
 * Writes the fixed markup of an admission edit page. Each method in the nested class ezk does one
 * of two things. Some write a single block of literal text through avap.WriteLiteral: a back-arrow
 * icon, "Select …" prompts, or choice labels padded with line breaks and indentation. The others
 * launch a struct state machine and return its Task, using the same steps every time: a default
 * struct, a new AsyncTaskMethodBuilder, a back-reference to this ezk, state -1, Start, then return
 * the builder's Task. Every method writes into the same avap writer, so output appears in the
 * order the methods are called.
 */
namespace TalriVan.Pages.Healthcare.Admissions
{
    internal sealed partial class Pages_Healthcare_Admissions_Edit : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        private sealed partial class ezk
        {
            /// <summary>
            /// Launches the kaf state machine and returns its Task. The same pattern repeats for
            /// kar, kau, kaw, kay, kba, kbg, kbi, kbk, kbm and kas further down.
            /// </summary>
            [global::System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(kaf))]
                internal global::System.Threading.Tasks.Task avcn()
            {
                // The machine is a struct created with default values. It stays unboxed unless the
                // builder has to suspend it at an await.
                kaf bpfu = default;
                // The builder must exist before Start, because Start drives it, and its Task is
                // the value handed back to the caller.
                bpfu.bpfu = global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
                // Stores this ezk instance in the machine, which gives it the context it runs
                // against.
                bpfu.bpfv = this;
                // A state of -1 means the machine is running or has not started. A state of 0 or
                // above would mark the await it should resume after.
                bpfu.bpft = -1;
                // Start runs the machine's MoveNext synchronously on the current thread up to its
                // first incomplete await. Passing the struct by ref lets the builder work on this
                // copy instead of a new one.
                bpfu.bpfu.Start(ref bpfu);
                // The returned Task completes or faults when the machine reaches its end. The
                // caller sees no result until then.
                return bpfu.bpfu.Task;
            }
            /// <summary>
            /// Marked async but never awaits, so it runs to completion synchronously and returns an
            /// already completed Task. If WriteLiteral throws, the exception is stored in that Task
            /// rather than thrown at the call site.
            /// </summary>
            internal async global::System.Threading.Tasks.Task avco()
            {
// Writes an icon element with the Bootstrap Icons classes "bi bi-arrow-left", surrounded by blank
// lines and indentation.
avap.WriteLiteral("\r\n\r\n                    <i class=\"bi bi-arrow-left\"></i>\r\n\r\n                ");
            }
            internal async global::System.Threading.Tasks.Task avcp()
            {
// Writes only a line break and eight spaces. Keeping this literal preserves the indentation of the
// markup written after it.
avap.WriteLiteral("\r\n        ");
            }
            internal async global::System.Threading.Tasks.Task avcq()
            {
// Writes only whitespace. Together with the next method, it sets the indentation depth for the
// nested content that follows.
avap.WriteLiteral("\r\n                        ");
            }
            internal async global::System.Threading.Tasks.Task avcr()
            {
avap.WriteLiteral("\r\n                        ");
            }
            /// <summary>
            /// Launches kar with the same steps as avcn. Field bphf holds the builder, bphg holds
            /// this ezk, and bphe holds the state, which starts at -1.
            /// </summary>
            [global::System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(kar))]
                internal global::System.Threading.Tasks.Task avcs()
            {
                kar bphf = default;
                bphf.bphf = global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
                bphf.bphg = this;
                bphf.bphe = -1;
                bphf.bphf.Start(ref bphf);
                return bphf.bphf.Task;
            }
            internal async global::System.Threading.Tasks.Task avct()
            {
// The first of five labels in this run: "Select", "Emergency", "Elective", "Referral", "Transfer".
// Each is written on its own line at the same depth.
avap.WriteLiteral("\r\n                                Select\r\n                            ");
            }
            internal async global::System.Threading.Tasks.Task avcu()
            {
avap.WriteLiteral("\r\n                                Emergency\r\n                            ");
            }
            internal async global::System.Threading.Tasks.Task avcv()
            {
avap.WriteLiteral("\r\n                                Elective\r\n                            ");
            }
            internal async global::System.Threading.Tasks.Task avcw()
            {
avap.WriteLiteral("\r\n                                Referral\r\n                            ");
            }
            internal async global::System.Threading.Tasks.Task avcx()
            {
avap.WriteLiteral("\r\n                                Transfer\r\n                            ");
            }
            internal async global::System.Threading.Tasks.Task avcy()
            {
// A closing whitespace literal after the label run, which returns the output to the shallower
// indentation.
avap.WriteLiteral("\r\n                        ");
            }
            /// <summary>
            /// Launches kau the same way. Here bphq is the builder, bphr holds this ezk, and bphp
            /// is the state.
            /// </summary>
            [global::System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(kau))]
                internal global::System.Threading.Tasks.Task avcz()
            {
                kau bphq = default;
                bphq.bphq = global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
                bphq.bphr = this;
                bphq.bphp = -1;
                bphq.bphq.Start(ref bphq);
                return bphq.bphq.Task;
            }
            internal async global::System.Threading.Tasks.Task avda()
            {
// Begins a second label run: "Select", "New", "Follow-up", "Review".
avap.WriteLiteral("\r\n                                Select\r\n                            ");
            }
            internal async global::System.Threading.Tasks.Task avdb()
            {
avap.WriteLiteral("\r\n                                New\r\n                            ");
            }
            internal async global::System.Threading.Tasks.Task avdc()
            {
avap.WriteLiteral("\r\n                                Follow-up\r\n                            ");
            }
            internal async global::System.Threading.Tasks.Task avdd()
            {
avap.WriteLiteral("\r\n                                Review\r\n                            ");
            }
            internal async global::System.Threading.Tasks.Task avde()
            {
avap.WriteLiteral("\r\n                        ");
            }
            /// <summary>
            /// Launches kaw the same way, with builder bphx, owner bphy and state bphw.
            /// </summary>
            [global::System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(kaw))]
                internal global::System.Threading.Tasks.Task avdf()
            {
                kaw bphx = default;
                bphx.bphx = global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
                bphx.bphy = this;
                bphx.bphw = -1;
                bphx.bphx.Start(ref bphx);
                return bphx.bphx.Task;
            }
            internal async global::System.Threading.Tasks.Task avdg()
            {
// Begins a third label run: "Select", "Normal", "Urgent", "Emergency". "Emergency" also appears in
// the first run, so the same text is written by two different methods.
avap.WriteLiteral("\r\n                                Select\r\n                            ");
            }
            internal async global::System.Threading.Tasks.Task avdh()
            {
avap.WriteLiteral("\r\n                                Normal\r\n                            ");
            }
            internal async global::System.Threading.Tasks.Task avdi()
            {
avap.WriteLiteral("\r\n                                Urgent\r\n                            ");
            }
            internal async global::System.Threading.Tasks.Task avdj()
            {
avap.WriteLiteral("\r\n                                Emergency\r\n                            ");
            }
            internal async global::System.Threading.Tasks.Task avdk()
            {
avap.WriteLiteral("\r\n                        ");
            }
            /// <summary>
            /// Launches kay, with builder bpie, owner bpif and state bpid.
            /// </summary>
            [global::System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(kay))]
                internal global::System.Threading.Tasks.Task avdl()
            {
                kay bpie = default;
                bpie.bpie = global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
                bpie.bpif = this;
                bpie.bpid = -1;
                bpie.bpie.Start(ref bpie);
                return bpie.bpie.Task;
            }
            internal async global::System.Threading.Tasks.Task avdm()
            {
// A lone "Select Patient" prompt. Unlike the fixed runs above, no other label methods follow it
// here.
avap.WriteLiteral("\r\n                                Select Patient\r\n                            ");
            }
            internal async global::System.Threading.Tasks.Task avdn()
            {
avap.WriteLiteral("\r\n                        ");
            }
            /// <summary>
            /// Launches kba, with builder bpil, owner bpim and state bpik.
            /// </summary>
            [global::System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(kba))]
                internal global::System.Threading.Tasks.Task avdo()
            {
                kba bpil = default;
                bpil.bpil = global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
                bpil.bpim = this;
                bpil.bpik = -1;
                bpil.bpil.Start(ref bpil);
                return bpil.bpil.Task;
            }
            internal async global::System.Threading.Tasks.Task avdp()
            {
// Writes the single label "Self Pay", followed by five whitespace-only writers at the same
// indentation.
avap.WriteLiteral("\r\n                                Self Pay\r\n                            ");
            }
            internal async global::System.Threading.Tasks.Task avdq()
            {
avap.WriteLiteral("\r\n                        ");
            }
            internal async global::System.Threading.Tasks.Task avdr()
            {
avap.WriteLiteral("\r\n                        ");
            }
            internal async global::System.Threading.Tasks.Task avds()
            {
avap.WriteLiteral("\r\n                        ");
            }
            internal async global::System.Threading.Tasks.Task avdt()
            {
avap.WriteLiteral("\r\n                        ");
            }
            internal async global::System.Threading.Tasks.Task avdu()
            {
avap.WriteLiteral("\r\n                        ");
            }
            /// <summary>
            /// Launches kbg, with builder bpje, owner bpjf and state bpjd.
            /// </summary>
            [global::System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(kbg))]
                internal global::System.Threading.Tasks.Task avdv()
            {
                kbg bpje = default;
                bpje.bpje = global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
                bpje.bpjf = this;
                bpje.bpjd = -1;
                bpje.bpje.Start(ref bpje);
                return bpje.bpje.Task;
            }
            internal async global::System.Threading.Tasks.Task avdw()
            {
// "Select Department" prompt, paired with the whitespace writer after it.
avap.WriteLiteral("\r\n                                Select Department\r\n                            ");
            }
            internal async global::System.Threading.Tasks.Task avdx()
            {
avap.WriteLiteral("\r\n                        ");
            }
            /// <summary>
            /// Launches kbi, with builder bpjl, owner bpjm and state bpjk.
            /// </summary>
            [global::System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(kbi))]
                internal global::System.Threading.Tasks.Task avdy()
            {
                kbi bpjl = default;
                bpjl.bpjl = global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
                bpjl.bpjm = this;
                bpjl.bpjk = -1;
                bpjl.bpjl.Start(ref bpjl);
                return bpjl.bpjl.Task;
            }
            internal async global::System.Threading.Tasks.Task avdz()
            {
// "Select Doctor" prompt.
avap.WriteLiteral("\r\n                                Select Doctor\r\n                            ");
            }
            internal async global::System.Threading.Tasks.Task avea()
            {
avap.WriteLiteral("\r\n                        ");
            }
            /// <summary>
            /// Launches kbk, with builder bpjs, owner bpjt and state bpjr.
            /// </summary>
            [global::System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(kbk))]
                internal global::System.Threading.Tasks.Task aveb()
            {
                kbk bpjs = default;
                bpjs.bpjs = global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
                bpjs.bpjt = this;
                bpjs.bpjr = -1;
                bpjs.bpjs.Start(ref bpjs);
                return bpjs.bpjs.Task;
            }
            internal async global::System.Threading.Tasks.Task avec()
            {
// "Select Room" prompt.
avap.WriteLiteral("\r\n                                Select Room\r\n                            ");
            }
            internal async global::System.Threading.Tasks.Task aved()
            {
avap.WriteLiteral("\r\n                        ");
            }
            /// <summary>
            /// Launches kbm, with builder bpjz, owner bpka and state bpjy.
            /// </summary>
            [global::System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(kbm))]
                internal global::System.Threading.Tasks.Task avee()
            {
                kbm bpjz = default;
                bpjz.bpjz = global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
                bpjz.bpka = this;
                bpjz.bpjy = -1;
                bpjz.bpjz.Start(ref bpjz);
                return bpjz.bpjz.Task;
            }
            internal async global::System.Threading.Tasks.Task avef()
            {
// "Select Bed" prompt. It is the last of the five single-prompt writers: patient, department,
// doctor, room and bed.
avap.WriteLiteral("\r\n                                Select Bed\r\n                            ");
            }
            internal async global::System.Threading.Tasks.Task aveg()
            {
avap.WriteLiteral("\r\n                        ");
            }
            internal async global::System.Threading.Tasks.Task aveh()
            {
avap.WriteLiteral("\r\n                        ");
            }
            internal async global::System.Threading.Tasks.Task avei()
            {
// Writes whitespace indented twelve spaces deeper than the earlier separators, for content nested
// one level further in. The two methods after it repeat the same depth.
avap.WriteLiteral("\r\n                                    ");
            }
            internal async global::System.Threading.Tasks.Task avej()
            {
avap.WriteLiteral("\r\n                                    ");
            }
            internal async global::System.Threading.Tasks.Task avek()
            {
avap.WriteLiteral("\r\n                                    ");
            }
            /// <summary>
            /// Launches kas, with builder bphj, owner bphk and state bphi. It is declared after the
            /// other launchers but follows the same sequence.
            /// </summary>
            [global::System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(kas))]
                internal global::System.Threading.Tasks.Task avel()
            {
                kas bphj = default;
                bphj.bphj = global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
                bphj.bphk = this;
                bphj.bphi = -1;
                bphj.bphj.Start(ref bphj);
                return bphj.bphj.Task;
            }
            [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Auto)]
                internal partial struct kaf : global::System.Runtime.CompilerServices.IAsyncStateMachine
            {
                /// <summary>
                /// Resume state. avcn sets it to -1 before Start. A value of 0 or above records
                /// which await to continue after.
                /// </summary>
                public int bpft;
                /// <summary>
                /// Builder that owns the Task avcn returns. Completing or faulting it is what
                /// finishes that Task.
                /// </summary>
                public global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder bpfu;
                /// <summary>
                /// Back-reference to the ezk instance that launched the machine, set before Start
                /// so it is available from the first step.
                /// </summary>
                public ezk bpfv;
                /// <summary>
                /// Awaiter kept across a suspension, so MoveNext can read the awaited result once
                /// the machine resumes.
                /// </summary>
                private global::System.Runtime.CompilerServices.TaskAwaiter bpfw;
            }
        }
    }
}
