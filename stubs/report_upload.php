<?php
// Stand-in for the report server's report_upload.php: keeps an uploaded report in uploads/ beside this file,
// named by the mod and the report ID, and answers in JSON.
header('Content-Type: application/json');
foreach (['id', 'modVersion', 'modID'] as $field) {
    if (empty($_POST[$field])) {
        exit(json_encode(['error' => "The field $field is missing"]));
    }
}
if (!isset($_FILES['file']) || $_FILES['file']['error'] !== UPLOAD_ERR_OK) {
    exit(json_encode(['error' => 'No report file was uploaded']));
}
$id = basename($_POST['id']);
@mkdir(__DIR__ . '/uploads');
move_uploaded_file($_FILES['file']['tmp_name'], __DIR__ . '/uploads/' . basename($_POST['modID']) . "_$id.zip");
echo json_encode(['success' => "Report $id has been uploaded"]);
