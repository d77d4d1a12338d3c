/*
 * Writes generated solid models into the Rhino document as named polysurfaces, either one model or
 * a set of 2 to 32. A model with several pieces is joined at twice the document's absolute
 * tolerance and must become one valid, manifold Brep before it is added. The set path prepares all
 * models before writing any of them. It rechecks the owner and document serial around the adds and
 * deletes already added objects in reverse order if any step throws.
 */
using PathSection.Geometry;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace PathSection
{
    public static class ModelWriter
    {
     /// <summary>
     /// Preparation, validation and writing are separate passes, so a bad model stops the set
     /// before any object is added; for three models where the third fails to join, nothing is
     /// written.
     /// </summary>
     internal static Guid[] AddSet(RhinoDoc document, IReadOnlyList<ModelResult> models)
     {
      if (models == null || models.Count < 2 || models.Count > 32)
       throw new InvalidOperationException("整套模型数量无效。");
      // Only Breps created by JoinBreps are tracked for disposal; a single-piece model's Brep
      // comes from the caller and is not disposed here.
      List<Brep> disposable = new List<Brep>();
      List<Brep> prepared = new List<Brep>();
      List<Guid> written = new List<Guid>();
      try
      {
       // Every model must match the first model's owner, and a null or empty owner fails the whole
       // set.
       string owner = models[0]?.AccountOwner;
       foreach (ModelResult model in models)
       {
        if (model?.Pieces == null || model.Pieces.Length == 0 || string.IsNullOrEmpty(owner) ||
            model.AccountOwner != owner || model.DocumentSerial != document.RuntimeSerialNumber)
         throw new InvalidOperationException("整套模型与当前账号或图纸不一致，请重新生成。");
        Brep candidate = model.Pieces[0];
        if (model.Pieces.Length > 1)
        {
         Brep[] joined = Brep.JoinBreps(model.Pieces, document.ModelAbsoluteTolerance * 2.0);
         if (joined != null)
          disposable.AddRange(joined);
         if (joined == null || joined.Length != 1)
          throw new InvalidOperationException("整套中有剖面无法连接为一个多重曲面，本次未写入。");
         candidate = joined[0];
        }
        if (candidate == null || !candidate.IsValid || !candidate.IsManifold)
         throw new InvalidOperationException("整套中有无效模型，本次未写入。");
        prepared.Add(candidate);
       }
       foreach (ModelResult model in models)
        CloudModelClient.ValidateForWrite(document, model);
       for (int i = 0; i < prepared.Count; i++)
       {
        // Owner and document serial are checked again before each add because they can change
        // after the validation pass.
        if (MemberAccountClient.CurrentOwner != owner || models[i].DocumentSerial != document.RuntimeSerialNumber)
         throw new InvalidOperationException("账号或图纸已变化，本次整套生成已取消。");
        Guid id = document.Objects.AddBrep(prepared[i], new ObjectAttributes { Name = "路剖三维" });
        if (id == Guid.Empty)
         throw new InvalidOperationException("整套模型写入失败。");
        written.Add(id);
       }
       // A change of owner after the last add still throws, which sends control to the rollback
       // below.
       if (MemberAccountClient.CurrentOwner != owner)
        throw new InvalidOperationException("账号状态已变化，本次整套生成已取消。");
       document.Views.Redraw();
       return written.ToArray();
      }
      catch (Exception writeException)
      {
       // If any delete returns false or throws, the original exception is wrapped in a new one
       // that asks the user to undo; otherwise it is rethrown unchanged.
       bool rollbackComplete = true;
       for (int i = written.Count - 1; i >= 0; i--)
       {
        try { if (!document.Objects.Delete(written[i], true)) rollbackComplete = false; }
        catch { rollbackComplete = false; }
       }
       if (!rollbackComplete)
        throw new InvalidOperationException("整套写入失败，部分新模型未能移除，请撤销本次命令。", writeException);
       throw;
      }
      finally { foreach (Brep brep in disposable) brep.Dispose(); }
     }

        /// <summary>
        /// Validates before joining and adds at most one object, so it has no owner recheck or
        /// rollback.
        /// </summary>
        public static Guid[] Add(RhinoDoc document, ModelResult model)
        {
            if (model?.Pieces == null || model.Pieces.Length == 0)
                throw new InvalidOperationException("没有可写入的模型。");
            CloudModelClient.ValidateForWrite(document, model);
            Brep[] joined = null;
            try
            {
                Brep brep = model.Pieces[0];
                if (model.Pieces.Length > 1)
                {
                    joined = Brep.JoinBreps(model.Pieces, 
                        document.ModelAbsoluteTolerance * 2.0);
                    if (joined == null || joined.Length != 1)
                        throw new InvalidOperationException("模型无法连接为一个多重曲面，请检查相邻面的边界。");
                    brep = joined[0];
                }
                if (!brep.IsValid || !brep.IsManifold)
                    throw new InvalidOperationException("连接后的多重曲面无效，请检查相邻面的边界。");
                Guid id = document.Objects.AddBrep(brep, new ObjectAttributes { Name = "路剖三维" });
                if (id == Guid.Empty)
                    throw new InvalidOperationException("模型写入失败。");
                document.Views.Redraw();
                return new[] { id };
            }
            finally
            {
                // Disposes every joined Brep, including extra results when the join produced more
                // than one and the method threw.
                if (joined != null)
                    foreach (Brep brep in joined) brep.Dispose();
            }
        }
    }
}
