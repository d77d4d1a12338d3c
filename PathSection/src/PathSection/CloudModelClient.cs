/*
 * Builds a model by sending exported Rhino curves and options, packed into an LpswInput request,
 * to MemberAccountClient.Calculate on a worker thread, then turning the returned plan into
 * geometry through NativeModelAdapter. Fixed mode makes one "plan" call. Variable mode prepares
 * that plan locally and sends a second "finish" call carrying the prepared tracks, and both calls
 * must report the same owner. The returned ModelResult keeps the request re-serialized as a
 * "validate" stage, together with the owner and the document serial. ValidateForWrite checks these
 * values and resends that request before a write. Wait drives every call, pumping the UI and
 * cancelling on Esc unless the run is scripted.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CadCore.Contracts;
using PathSection.Geometry;
using Rhino;
using Rhino.Geometry;

namespace PathSection
{
    /// <summary>
    /// Requests model plans from the member service on a background thread
    /// while Rhino polls for Esc.
    /// </summary>
    internal static class CloudModelClient
    {
        /// <summary>
        /// Overload without per-position sections; forwards null for them.
        /// </summary>
        internal static ModelResult Build(
            RhinoDoc document,
            Curve path,
            Curve section,
            ModelOptions options,
            double tolerance,
            Point3d? anchor=null,
            System.Collections.Generic.IEnumerable<Curve> guides=null,
            Curve first=null,
            Curve second=null,
            bool scripted=false)
        {
            return BuildCore(document,path,section,options,tolerance,anchor,guides,first,second,scripted,null);
        }

        internal static ModelResult Build(
            RhinoDoc document,
            Curve path,
            Curve section,
            ModelOptions options,
            double tolerance,
            Point3d? anchor,
            System.Collections.Generic.IEnumerable<Curve> guides,
            Curve first,
            Curve second,
            bool scripted,
            System.Collections.Generic.IReadOnlyList<Curve> variableSections)
        {
            return BuildCore(document,path,section,options,tolerance,anchor,guides,first,second,scripted,variableSections);
        }

        private static ModelResult BuildCore(
            RhinoDoc document,
            Curve path,
            Curve section,
            ModelOptions options,
            double tolerance,
            Point3d? anchor,
            System.Collections.Generic.IEnumerable<Curve> guides,
            Curve first,
            Curve second,
            bool scripted,
            System.Collections.Generic.IReadOnlyList<Curve> variableSections)
        {
            // Captured before any remote work so that a result computed for a document that was
            // swapped or reopened while waiting is rejected below.
            uint documentSerial=document.RuntimeSerialNumber;
            // Mode depends only on whether guides is null, so an empty guide sequence still
            // produces a "variable" request.
            LpswInput request=new LpswInput
            {
                Stage="plan",
                Mode=guides==null?"fixed":"variable",
                Tolerance=tolerance,
                Path=NativeModelAdapter.Export(path,tolerance),
                Section=NativeModelAdapter.Export(section,tolerance),
                Guides=guides==null?null:System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(guides,c=>NativeModelAdapter.Export(c,tolerance))),
                SectionAnchor=anchor==null?null:NativeModelAdapter.Data(anchor.Value),
                FirstLimit=first==null?null:NativeModelAdapter.Export(first,false),
                SecondLimit=second==null?null:NativeModelAdapter.Export(second,false),
                VariableWorkflowVersion=guides==null?0:1,
                VariableSections=variableSections==null?null:System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(variableSections,c=>NativeModelAdapter.Export(c,tolerance))),
                Options=new LpswOptions
                {
                    AuxiliaryCuts=options.AuxiliaryCuts,
                    AutomaticDirection=options.AutomaticDirection,
                    ReversePath=options.ReversePath,
                    FlipSide=options.FlipSide,
                    HeightAxis=options.HeightAxis,
                    Elevation=options.Elevation,
                    OffsetX=options.OffsetX,
                    OffsetY=options.OffsetY,
                    AssociationMaxError=options.AssociationMaxError
                }
            };
            // Variable requests move to version 2 when any exported span of the main section, or
            // of any variable section, has kind "arc".
            if(guides!=null && (System.Linq.Enumerable.Any(request.Section,s=>s.Kind=="arc") ||
               request.VariableSections!=null && System.Linq.Enumerable.Any(request.VariableSections,s=>System.Linq.Enumerable.Any(s,span=>span.Kind=="arc")))) request.VariableWorkflowVersion=2;
            // Version 3 is set after the arc check, so it wins over 2 when the path or any guide
            // has a "native" span. AddNativeNurbs is then called on every span of the path and all
            // guides, not only on the native ones.
            if(guides!=null && (System.Linq.Enumerable.Any(request.Path,s=>s.Kind=="native") || System.Linq.Enumerable.Any(request.Guides,g=>System.Linq.Enumerable.Any(g,s=>s.Kind=="native")))) { request.VariableWorkflowVersion=3; foreach(var span in System.Linq.Enumerable.Concat(request.Path,System.Linq.Enumerable.SelectMany(request.Guides,g=>g))) NativeModelAdapter.AddNativeNurbs(span); }
            // Written by the worker delegate and read here only after Wait returns, so it is null
            // if the first call throws before returning.
            string owner=null;
            ModelResult model=Wait(document,delegate(CancellationToken token)
            {
                (LpswPlan Plan,string Owner) plan=MemberAccountClient.Calculate(request,token);
                owner=plan.Owner;
                token.ThrowIfCancellationRequested();
                if(request.Mode=="variable")
                {
                    using(NativeModelAdapter.Prepared prepared=NativeModelAdapter.Prepare(plan.Plan))
                    {
                        // This mutates the shared request, which is reused for the second call and
                        // later rewritten as the validation payload.
                        request.Stage="finish";
                        request.PreparedTracks=prepared.Export();
                        (LpswPlan Plan,string Owner) finished=MemberAccountClient.Calculate(request,token);
                        // The account must not change between the plan and finish calls, or the
                        // prepared tracks would be combined with another owner's result.
                        if(finished.Owner!=owner) throw new InvalidOperationException("账号状态已变化，请重新生成。");
                        token.ThrowIfCancellationRequested();
                        // The using block disposes the prepared data after Construct has consumed
                        // it.
                        return NativeModelAdapter.Construct(finished.Plan,prepared);
                    }
                }
                return NativeModelAdapter.Construct(plan.Plan,null);
            },scripted);
            try
            {
                // This runs again on the calling thread, because the account or the open document
                // can change while Wait pumps UI events.
                if(MemberAccountClient.CurrentOwner!=owner || document.RuntimeSerialNumber!=documentSerial)
                    throw new InvalidOperationException("账号或图纸已变化，请重新生成。");
                // The stage is switched and the prepared tracks are cleared, so the stored payload
                // is a compact request that ValidateForWrite can resend unchanged.
                request.Stage="validate";
                request.PreparedTracks=null;
                model.ValidationInput=MemberAccountClient.Json().Serialize(request);
                model.AccountOwner=owner;
                model.DocumentSerial=documentSerial;
                model.Scripted=scripted;
                return model;
            }
            catch
            {
                // The caller never receives the model on failure, so it is disposed here before
                // the exception propagates.
                model.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Revalidates the stored request against the current account and
        /// document before writing.
        /// </summary>
        internal static void ValidateForWrite(RhinoDoc document,ModelResult model)
        {
            // Local checks run first, so a stale or incomplete model fails without a remote call.
            if(model==null||model.DocumentSerial!=document.RuntimeSerialNumber||
               string.IsNullOrEmpty(model.ValidationInput)||model.AccountOwner!=MemberAccountClient.CurrentOwner)
                throw new InvalidOperationException("模型与当前账号或图纸不一致，请重新生成。");
            LpswInput request=MemberAccountClient.Json().Deserialize<LpswInput>(model.ValidationInput);
            // Only the owner of this round trip is used; its plan is discarded. The stored owner,
            // the returned owner and the current owner must all match.
            string owner=Wait(document,t=>MemberAccountClient.Calculate(request,t).Owner,model.Scripted);
            if(owner!=model.AccountOwner||MemberAccountClient.CurrentOwner!=owner)
                throw new InvalidOperationException("账号状态已变化，本次未写入。");
        }

        internal static T Wait<T>(RhinoDoc document,Func<CancellationToken,T> action,bool scripted=false)
        {
            // Scripted runs block the caller with no message pump, and Esc cannot interrupt them.
            if(scripted)
                return Task.Run(delegate{return action(CancellationToken.None);}).GetAwaiter().GetResult();
            using(CancellationTokenSource cancel=new CancellationTokenSource())
            {
                CancellationToken token=cancel.Token;
                // The handler only cancels the token. The action must observe the token for the
                // remote work to actually stop.
                EventHandler esc=delegate(object sender,EventArgs args){cancel.Cancel();};
                RhinoApp.EscapeKeyPressed+=esc;
                try
                {
                    Task<T> task=Task.Run(delegate{return action(token);});
                    // DoEvents keeps Rhino responsive and lets EscapeKeyPressed fire, and the 10
                    // ms sleep avoids a busy spin.
                    while(!task.IsCompleted && !token.IsCancellationRequested)
                    {
                        Application.DoEvents();
                        Thread.Sleep(10);
                    }
                    // The cancel check comes before reading the result, so if Esc lands just as
                    // the task finishes, cancellation still wins.
                    if(token.IsCancellationRequested)
                    {
                        // The abandoned task keeps running. This continuation observes its
                        // exception, so it never goes unobserved, and disposes a disposable result
                        // such as a late ModelResult.
                        task.ContinueWith(
                            delegate(Task<T> t)
                            {
                                if(t.IsFaulted){var ignored=t.Exception;return;}
                                if(t.Status==TaskStatus.RanToCompletion)
                                {
                                    var disposable=t.Result as IDisposable;
                                    if(disposable!=null)disposable.Dispose();
                                }
                            },
                            TaskScheduler.Default);
                        throw new OperationCanceledException("操作已取消，本次未写入。");
                    }
                    // GetAwaiter rethrows the action's own exception rather than an
                    // AggregateException.
                    return task.GetAwaiter().GetResult();
                }
                finally{RhinoApp.EscapeKeyPressed-=esc;}
            }
        }
    }
}
