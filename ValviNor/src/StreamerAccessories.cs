/*
 * Hides chosen objects in another process by reading its memory and overwriting single bytes, then
 * writes the saved original bytes back when those objects disappear or the feature is turned off.
 * Tick drives everything. At most once per 100 ms it attaches to the process or uses supplied
 * read/write delegates. It then clears a flag bit on supported pool entities, hides their render
 * atomics and materials, and hides primitives of listed effect blueprints. Each changed byte is
 * logged with its Before and Applied values, and a restore writes Before only while the object
 * still validates and the byte still holds Applied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;

namespace ValviNor
{
    internal sealed partial class StreamerAccessories : IDisposable
    {
        /// <summary>
        /// When set, these delegates replace the kernel32 calls, and Tick treats the handle as open
        /// (value 1) without calling OpenProcess.
        /// </summary>
        private readonly Func<uint, int, byte[]?>? memoryRead;
        private readonly Func<uint, byte, bool>? memoryWrite;
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint rights, bool inherit, int pid);
        [DllImport("kernel32.dll")]
        private static extern bool ReadProcessMemory(IntPtr h, IntPtr address, byte[] data, int size, out IntPtr read);
        [DllImport("kernel32.dll")]
        private static extern bool WriteProcessMemory(IntPtr h, IntPtr address, byte[] data, int size, out IntPtr written);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);
        /// <summary>
        /// One entity whose byte at Entity+28 may have been changed. Slot, Generation and Model let
        /// Same check that the same object still occupies that address. Slot 0 marks catalog
        /// entries, which Same checks through the model table instead.
        /// </summary>
        private sealed record Change(uint Entity, uint Render, ushort Model, uint Slot, byte Generation, byte Before, byte Applied);
        private readonly Dictionary<uint, Change> changes = new();
        /// <summary>
        /// Render and material entries keep their owning Change so that every restore first checks
        /// the owner still exists. EffectChange instead keeps blueprint, primitive and key for
        /// SameEffect.
        /// </summary>
        private sealed record RenderChange(Change Owner, uint Atomic, byte Before, byte Applied);
        private sealed record MaterialChange(Change Owner, uint Atomic, uint Geometry, uint Material, uint Address, byte Before, byte Applied);
        private sealed record EffectChange(uint Blueprint, uint Primitive, uint Key, uint Address, byte Before, byte Applied);
        /// <summary>
        /// These three are keyed by the address of the changed byte, so one address has at most one
        /// saved original.
        /// </summary>
        private readonly Dictionary<uint, RenderChange> renderChanges = new();
        private readonly Dictionary<uint, MaterialChange> materialChanges = new();
        private readonly Dictionary<uint, EffectChange> effectChanges = new();
        /// <summary>
        /// Keys of effects found attached to tracked matrices, hidden alongside the fixed list.
        /// Only Dispose clears it, so a key once seen stays hidden.
        /// </summary>
        private readonly HashSet<uint> attachedEffectKeys = new();
        /// <summary>
        /// Rebuilt each Tick from the transform and frame addresses of supported pool entities.
        /// </summary>
        private readonly HashSet<uint> attachmentMatrices = new();
        /// <summary>
        /// Names are hashed once through DimensionVisualEffects.NameKey so they compare directly
        /// with keys read from memory.
        /// </summary>
        private static readonly HashSet<uint> effectKeys = new[] { "anomaly_electra", "anomaly_electra_explosion", "anomaly_electra_mini", "anomaly_electra_small", "anomaly_flame", "anomaly_flame_mini", "anomaly_flame_mini_ex", "anomaly_flame_small", "anomaly_npc_electra", "anomaly_pillow", "anomaly_tramplin", "anomaly_tramplin_explosion", "anomaly_tramplin_mini", "anomaly_tramplin_small", "anomaly_voronka", "anomaly_voronka_explosion", "anomaly_voronka_mini", "anomaly_voronka_small", "artifact_reactor", "artifact_spawn", "prt_acs_orangesmoke", "red_breath", "cigarette_smoke" }.Select(DimensionVisualEffects.NameKey).ToHashSet();
        /// <summary>
        /// next holds the TickCount64 value before which Tick returns at once.
        /// </summary>
        private nint handle; private int pid; private long next;
        internal string Status { get; private set; } = "Выключено";
        internal StreamerAccessories() { }
        internal StreamerAccessories(Func<uint, int, byte[]?>? read, Func<uint, byte, bool>? write) { memoryRead = read; memoryWrite = write; }
        /// <summary>
        /// True only while the owner passes Same, the atomic still points (at +24) to the recorded
        /// geometry, and that geometry's material list (pointer at +32, count at +36, 1..128) still
        /// contains the material.
        /// </summary>
        private bool SameMaterial(MaterialChange c)
        {
            if (!Same(c.Owner) || Pointer(c.Atomic + 24) != c.Geometry) return false;
            uint list = Pointer(c.Geometry + 32), count = Pointer(c.Geometry + 36);
            if (count is < 1 or > 128) return false;
            for (uint index = 0; index < count; index++) if (Pointer(list + 4u * index) == c.Material) return true;
            return false;
        }
        /// <summary>
        /// Writes 0 at material+7 for each material of the atomic's geometry. It also ORs 0x40 into
        /// the geometry byte at +8 once, recorded under the first material that reaches it.
        /// </summary>
        private void HideMaterials(Change owner, uint atomic)
        {
            uint geometry = Pointer(atomic + 24);
            void Apply(uint material, uint address, byte value)
            {
                var old = Read(address, 1); if (old == null) return;
                // A previous entry is re-owned if it names the same material and the same
                // geometry, or if the address is the material's own byte, which other geometries
                // may share. Otherwise it is dropped, so its Before is never written over another
                // object.
                if (materialChanges.TryGetValue(address, out var saved)) { if (saved.Material == material && (saved.Geometry == geometry || address == material + 7)) materialChanges[address] = saved with { Owner = owner, Atomic = atomic, Geometry = geometry }; else materialChanges.Remove(address); }
                // Nothing is recorded when the byte already holds the target, so a re-owned entry
                // keeps its earlier Before.
                if (old[0] == value) return;
                if (Write(address, value) && !materialChanges.ContainsKey(address)) materialChanges[address] = new(owner, atomic, geometry, material, address, old[0], value);
            }
            // Addresses below 0x10000 count as null throughout, and Pointer returns 0 on failure,
            // which this test rejects.
            if (geometry < 0x10000) return;
            uint list = Pointer(geometry + 32), count = Pointer(geometry + 36); if (count is < 1 or > 128) return;
            // first turns true only after the geometry byte is read, so a failed read lets the
            // next material try again.
            bool first = false;
            for (uint index = 0; index < count; index++)
            {
                uint material = Pointer(list + index * 4u);
                if (material < 0x10000) continue;
                Apply(material, material + 7, 0);
                if (!first)
                {
                    var geometryFlags = Read(geometry + 8, 1);
                    // For example, geometry flags 0x05 become 0x45.
                    if (geometryFlags != null) { Apply(material, geometry + 8, (byte)(geometryFlags[0] | 0x40)); first = true; }
                }
            }
        }
        /// <summary>
        /// Writes Before back only if the byte still holds Applied, leaving any value the process
        /// set since then alone.
        /// </summary>
        private void RestoreMaterial(MaterialChange c)
        {
            if (!SameMaterial(c)) return;
            var current = Read(c.Address, 1); if (current?[0] == c.Applied) Write(c.Address, c.Before);
        }
        /// <summary>
        /// Render type 1 is a single atomic. Type 2 keeps a circular list anchored at Render+8
        /// whose link field sits 64 bytes into each atomic.
        /// </summary>
        private void HideRender(Change owner)
        {
            void Hide(uint atomic)
            {
                // Only atomics whose first byte is 1 are touched, and bit 0x04 of their third byte
                // is cleared, e.g. 0x07 becomes 0x03.
                var flags = Read(atomic, 3); if (flags == null || flags[0] != 1) return;
                HideMaterials(owner, atomic);
                byte before = flags[2], applied = (byte)(before & ~0x04);
                // An entry whose owner no longer passes Same is dropped before any new record, so
                // it is never restored over a different object.
                if (renderChanges.TryGetValue(atomic, out var saved) && !Same(saved.Owner)) renderChanges.Remove(atomic);
                if (before != applied && Write(atomic + 2, applied) && !renderChanges.ContainsKey(atomic)) renderChanges[atomic] = new(owner, atomic, before, applied);
            }
            var type = Read(owner.Render, 1); if (type == null) return;
            if (type[0] == 1) { Hide(owner.Render); return; }
            if (type[0] != 2) return;
            uint anchor = owner.Render + 8, atomic = Pointer(anchor);
            var seen = new HashSet<uint>();
            // The walk stops on a low link, on returning to the anchor, after 128 atomics, or on a
            // repeated address, so a damaged or cyclic list cannot loop forever.
            while (atomic >= 0x10040 && atomic != anchor && seen.Count < 128 && seen.Add(atomic))
            {
                uint candidate = atomic - 64;
                // Each atomic must point back to this render at +60; the first that does not ends
                // the walk.
                if (Pointer(candidate + 60) != owner.Render) break;
                Hide(candidate); atomic = Pointer(atomic);
            }
        }
        /// <summary>
        /// Repeats the hiding checks: owner still valid, type byte 1, flag still Applied, and the
        /// atomic is the render itself or linked to it.
        /// </summary>
        private void RestoreRender(RenderChange change)
        {
            if (!Same(change.Owner)) return;
            var flags = Read(change.Atomic, 3);
            if (flags != null && flags[0] == 1 && flags[2] == change.Applied && (change.Atomic == change.Owner.Render || Pointer(change.Atomic + 60) == change.Owner.Render)) Write(change.Atomic + 2, change.Before);
        }
        /// <summary>
        /// Walks at most count nodes from a list read at fixed addresses, refusing counts above
        /// 3000. A node whose target (+12) is a tracked matrix adds the key found at +8 of its
        /// attachment (+8).
        /// </summary>
        private void ObserveAttachedEffects()
        {
            uint count = Pointer(0xA9AE94), list = Pointer(0xA9AE8C);
            if (count > 3000) return;
            var seen = new HashSet<uint>();
            while (list >= 0x10000 && seen.Count < count && seen.Add(list))
            {
                uint target = Pointer(list + 12), attachment = Pointer(list + 8);
                if (target >= 0x10000 && attachmentMatrices.Contains(target) && attachment >= 0x10000) attachedEffectKeys.Add(Pointer(attachment + 8));
                list = Pointer(list + 4);
            }
        }
        internal static bool SupportsEffect(uint key) => effectKeys.Contains(key);
        /// <summary>
        /// Valid while the blueprint still carries the key, its primitive count at +27 is within
        /// 1..16, and its array at +28 still contains the primitive.
        /// </summary>
        private bool SameEffect(EffectChange change)
        {
            byte[]? count = Pointer(change.Blueprint + 8) == change.Key ? Read(change.Blueprint + 27, 1) : null;
            if (count == null || count[0] is <1 or >16) return false;
            uint primitives = Pointer(change.Blueprint + 28);
            for (uint index = 0; index < count[0]; index++) if (Pointer(primitives + 4u * index) == change.Primitive) return true;
            return false;
        }
        /// <summary>
        /// For blueprints with a listed or attached key, writes 0 to the byte at primitive+5 and 1
        /// to the next two. It also changes byte +61 from 1 to 0.
        /// </summary>
        private void HideEffects()
        {
            uint count = Pointer(0xA9AE88), list = Pointer(0xA9AE80);
            if (count > 3000) return;
            var seen = new HashSet<uint>();
            while (list >= 0x10000 && seen.Count < count && seen.Add(list))
            {
                uint key = Pointer(list + 8);
                if (!SupportsEffect(key) && !attachedEffectKeys.Contains(key)) { list = Pointer(list + 4); continue; }
                var primitiveCount = Read(list + 27, 1);
                if (primitiveCount == null || primitiveCount[0] is <1 or >16) { list = Pointer(list + 4); continue; }
                uint primitives = Pointer(list + 28);
                for (uint index = 0; index < primitiveCount[0]; index++)
                {
                    uint primitive = Pointer(primitives + index * 4);
                    var block = Read(primitive + 5, 3);
                    // Primitives whose three bytes fall outside 0..10, 0..10 and 0..1 are skipped
                    // and left unwritten.
                    if (primitive < 0x10000 || block == null || block[0] > 10 || block[1] > 10 || block[2] > 1) continue;
                    for (uint offset = 0; offset < 3; offset++)
                    {
                        uint address = primitive + 5 + offset; byte applied = (byte)(offset == 0 ? 0 : 1);
                        // A stale entry is dropped, and any successful write then replaces the
                        // entry for that address. When the byte already holds applied, the
                        // existing entry is kept.
                        if (effectChanges.TryGetValue(address, out var saved) && !SameEffect(saved)) effectChanges.Remove(address);
                        if (block[offset] != applied && Write(address, applied)) effectChanges[address] = new(list, primitive, key, address, block[offset], applied);
                    }
                    uint geometryAddress = primitive + 61; var geometry = Read(geometryAddress, 1);
                    if (geometry != null && geometry[0] == 1 && Write(geometryAddress, 0)) effectChanges[geometryAddress] = new(list, primitive, key, geometryAddress, 1, 0);
                }
                list = Pointer(list + 4);
            }
            // Entries whose blueprint no longer validates are forgotten without writing, since
            // that memory may now hold something else.
            foreach (var pair in effectChanges.Where(p => !SameEffect(p.Value)).ToArray()) effectChanges.Remove(pair.Key);
        }
        /// <summary>
        /// All entries are cleared afterwards, including those skipped because they no longer
        /// validate.
        /// </summary>
        private void RestoreEffects()
        {
            foreach (var change in effectChanges.Values)
            {
                if (!SameEffect(change)) continue;
                var current = Read(change.Address, 1); if (current?[0] == change.Applied) Write(change.Address, change.Before);
            }
            effectChanges.Clear();
        }
        /// <summary>
        /// Requires type 6, flag bit 0 clear, and a model known to AccessoryCatalog.
        /// </summary>
        internal static bool Supported(int model, byte type, uint flags) => type == 6 && (flags & 1) == 0 && AccessoryCatalog.Contains(model);
        /// <summary>
        /// The kernel32 path returns null for addresses below 0x10000, on failure, or on a short
        /// read. The delegate path returns whatever the delegate gives.
        /// </summary>
        private byte[]? Read(uint address, int size) { if (memoryRead != null) return memoryRead(address, size); var b = new byte[size]; return address >= 0x10000 && ReadProcessMemory(handle, (nint)address, b, size, out var read) && read == size ? b : null; }
        private uint Pointer(uint address) { var b = Read(address, 4); return b == null ? 0 : BitConverter.ToUInt32(b); }
        private bool Write(uint address, byte value) => memoryWrite != null ? memoryWrite(address, value) : WriteProcessMemory(handle, (nint)address, new[] { value }, 1, out var written) && written == 1;
        /// <summary>
        /// Pool entries need the slot's generation byte, the model at +34 and the render at +24 to
        /// be unchanged. Catalog entries need the model table at 0xA9B0C8 to still point to the
        /// entity, and entity+28 to still hold the render.
        /// </summary>
        private bool Same(Change c) => c.Slot != 0 ? Read(c.Slot, 1) is { } g && g[0] == c.Generation && Read(c.Entity + 34, 2) is { } m && BitConverter.ToUInt16(m) == c.Model && Pointer(c.Entity + 24) == c.Render : Pointer(0xA9B0C8u + c.Model * 4u) == c.Entity && Pointer(c.Entity + 28) == c.Render;
        internal void Tick(int gamePid, bool enabled)
        {
            // Disabling, or a missing pid, restores every change through Dispose before resetting.
            if (!enabled || gamePid <= 0) { Dispose(); Status = "Выключено"; return; }
            if (Environment.TickCount64 < next) return; next = Environment.TickCount64 + 100;
            if (memoryRead != null) { handle = 1; pid = gamePid; }
            // A new pid first restores everything in the old process. If the name check fails, pid
            // stays 0, so the check repeats on the next tick. The rights are
            // query-limited-information, VM_READ, VM_WRITE and VM_OPERATION.
            if (pid != gamePid) { Dispose(); using var process = Process.GetProcessById(gamePid); if (process.ProcessName != "amazing") { Status = "Клиент не поддерживается"; return; } handle = OpenProcess(0x1000 | 0x0010 | 0x0020 | 0x0008, false, gamePid); pid = gamePid; }
            if (handle == 0) { Status = "Нет доступа к процессу игры"; return; }
            if (memoryRead == null) AccessoryCatalog.Observe(gamePid);
            uint objectHeader = Pointer(0xB7449C);
            // The 12-byte header holds the pool base, the state array address and the capacity.
            var objectFields = Read(objectHeader, 12); if (objectFields == null) { Status = "Ожидание объектов персонажей"; return; }
            uint baseAddress = BitConverter.ToUInt32(objectFields);
            uint state = BitConverter.ToUInt32(objectFields, 4);
            int capacity = BitConverter.ToInt32(objectFields, 8);
            if (capacity is < 1 or > 10000) { Status = "Профиль объектов не поддерживается"; return; }
            var states = Read(state, capacity);
            // Each slot is 412 bytes, so a capacity of 100 reads 41,200 bytes in one call.
            var data = states == null ? null : Read(baseAddress, capacity * 412);
            if (states == null || data == null) { Status = "Профиль объектов не поддерживается"; return; }
            var live = new HashSet<uint>();
            // Cleared so ObserveAttachedEffects only sees entities present in this tick.
            attachmentMatrices.Clear();
            foreach (int accessory in AccessoryCatalog.Models())
            {
                // Catalog entities get Slot 0 and zero bytes: only their render is hidden, and
                // their own byte is never written.
                uint entity = Pointer((uint)(0xA9B0C8 + accessory * 4)), render = Pointer(entity + 28);
                var renderState = entity >= 0x10000 && render >= 0x10000 ? Read(render, 1) : null;
                if (renderState == null || renderState[0] is < 1 or > 2) continue;
                live.Add(entity);
                HideRender(new(entity, render, (ushort)accessory, 0, 0, 0, 0));
            }
            for (int slot = 0; slot < capacity; slot++)
            {
                // Slots whose state byte has bit 0x80 set are skipped.
                if ((states[slot] & 0x80) != 0) continue;
                int offset = slot * 412;
                int model = BitConverter.ToUInt16(data, offset + 34);
                uint flags = BitConverter.ToUInt32(data, offset + 28);
                if (!Supported(model, data[offset + 316], flags)) continue;
                uint entity = baseAddress + (uint)offset;
                live.Add(entity);
                uint render = BitConverter.ToUInt32(data, offset + 24);
                // Bit 0x80 of the low flag byte is cleared, e.g. 0x86 becomes 0x06.
                byte before = data[offset + 28], applied = (byte)(before & ~0x80);
                uint transform = BitConverter.ToUInt32(data, offset + 20);
                uint frame = Pointer(render + 4);
                if (transform >= 0x10000) attachmentMatrices.Add(transform);
                if (frame >= 0x10000) { attachmentMatrices.Add(frame + 16); attachmentMatrices.Add(frame + 80); }
                // An entry whose slot now holds another object is forgotten without writing.
                if (changes.TryGetValue(entity, out var saved) && !Same(saved)) changes.Remove(entity);
                var change = new Change(entity, render, (ushort)model, state + (uint)slot, states[slot], before, applied);
                HideRender(change);
                // When the bit is already clear, as after an earlier tick, the existing entry with
                // its original Before stays.
                if (before == applied || !Write(entity + 28, applied)) continue;
                changes[entity] = change;
            }
            // Entries whose owner was not seen this tick, or no longer validates, are restored and
            // then removed.
            foreach (var pair in changes.Where(p => !live.Contains(p.Key)).ToArray()) { Restore(pair.Value); changes.Remove(pair.Key); }
            foreach (var pair in renderChanges.Where(p => !live.Contains(p.Value.Owner.Entity) || !Same(p.Value.Owner)).ToArray()) { RestoreRender(pair.Value); renderChanges.Remove(pair.Key); }
            foreach (var pair in materialChanges.Where(p => !live.Contains(p.Value.Owner.Entity) || !SameMaterial(p.Value)).ToArray()) { RestoreMaterial(pair.Value); materialChanges.Remove(pair.Key); }
            // Attached keys are gathered before HideEffects so they apply in the same tick.
            ObserveAttachedEffects();
            HideEffects();
            Status = $"Скрытие type 8 активно · моделей: {renderChanges.Count} · эффектов: {effectChanges.Count}";
        }
        /// <summary>
        /// Writes Before only if the object passes Same and the byte still holds Applied.
        /// </summary>
        private void Restore(Change c)
        {
            if (!Same(c)) return; var state = Read(c.Entity + 28, 1); if (state?[0] == c.Applied) Write(c.Entity + 28, c.Before);
        }
        /// <summary>
        /// Restores effects, materials, renders and then entities, but only while a handle is open,
        /// and then resets the tracking state.
        /// </summary>
        public void Dispose()
        {
            if (handle != 0)
            {
                RestoreEffects();
                foreach (var pair in materialChanges) RestoreMaterial(pair.Value);
                foreach (var pair in renderChanges) RestoreRender(pair.Value);
                foreach (var pair in changes) Restore(pair.Value);
                // In delegate mode handle is just the value 1 and is not closed.
                if (memoryRead == null) CloseHandle(handle);
            }
            handle = 0; pid = 0; changes.Clear(); renderChanges.Clear(); materialChanges.Clear(); attachedEffectKeys.Clear(); attachmentMatrices.Clear();
        }
    }
}
