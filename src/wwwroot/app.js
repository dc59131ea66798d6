// Drives the installer's JSON API. The bearer header is added by whatever sends the page's
// requests (the local display's browser or a proxy), so no request here handles a token.
const $ = id => document.getElementById(id);
let status = {}, disks = [];

// Sends one request and returns its JSON answer; a refusal's message is shown and thrown.
async function api(method, path, body, type) {
    $("message").textContent = "";
    const response = await fetch(path, { method, body, headers: type ? { "Content-Type": type } : {} });
    const text = await response.text();
    const answer = text ? JSON.parse(text) : null;
    if (!response.ok) {
        const error = new Error(answer?.error ?? `${method} ${path} failed with status ${response.status}.`);
        $("message").textContent = error.message;
        throw error;
    }
    return answer;
}

// Runs a button's action, then refreshes the status; errors are already shown by api.
function action(id, run) {
    $(id).addEventListener("click", () => run().then(refreshStatus).catch(() => { }));
}

function show(list, rows) {
    list.replaceChildren(...rows.flatMap(([name, value]) => {
        const term = document.createElement("dt"), detail = document.createElement("dd");
        term.textContent = name;
        detail.textContent = value ?? "";
        return [term, detail];
    }));
}

async function refreshStatus() {
    status = await api("GET", "/api/status");
    const image = status.image, job = status.job;
    show($("status"), [
        ["Upload limit", `${status.maxUploadBytes} bytes`],
        ["Image", image ? `${image.name}: ${image.uploadBytes} bytes uploaded, ${image.bytes} bytes expanded, ` +
            `${image.sectorSize}-byte sectors, SHA-256 ${image.sha256}` : "none"],
        ["Job", job ? `${job.state} on ${job.disk}: ${job.writtenBytes} of ${job.totalBytes} bytes` : "none"],
        ["Job error", job?.error]
    ]);
    // Keeps refreshing while a job is still running.
    if (job && job.state !== "complete" && job.state !== "failed") setTimeout(() => refreshStatus().catch(() => { }), 1000);
}

async function refreshDisks() {
    disks = await api("GET", "/api/disks");
    $("disks").replaceChildren(...disks.map(disk => {
        const row = document.createElement("tr"), pick = document.createElement("td");
        const choice = document.createElement("input");
        choice.type = "radio";
        choice.name = "disk";
        choice.value = disk.id;
        choice.addEventListener("change", () => $("words").textContent = `ERASE ${disk.path}`);
        pick.append(choice);
        row.append(pick);
        for (const value of [disk.path, disk.model, disk.serial, `${disk.bytes} bytes`, disk.sectorSize]) {
            const cell = document.createElement("td");
            cell.textContent = value;
            row.append(cell);
        }
        return row;
    }));
}

action("upload", () => {
    const file = $("file").files[0];
    const query = new URLSearchParams({ name: file?.name ?? "", sha256: $("sha256").value });
    return api("PUT", `/api/image?${query}`, file, "application/octet-stream");
});
action("download", () => api("POST", "/api/image/download"));
action("refresh", refreshDisks);
action("flash", () => api("POST", "/api/flash", JSON.stringify({
    diskId: document.querySelector("input[name=disk]:checked")?.value ?? "",
    imageId: status.image?.id ?? "",
    confirmation: $("confirmation").value
}), "application/json"));
action("poweroff", () => api("POST", "/api/poweroff"));
refreshStatus().catch(() => { });
refreshDisks().catch(() => { });
